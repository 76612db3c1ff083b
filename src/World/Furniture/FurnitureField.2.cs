using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// The furniture of the settlements' houses. The plan of each building is
/// décor the world already knows; what someone can open, smash, or sleep on
/// is addressed by packing the building, the piece index and the compartment
/// together.
///
/// Pieces stream in storey by storey when someone walks close. The authority
/// decides every open, break and night's sleep and tells the other peers.
/// </summary>
public sealed partial class FurnitureField : Node
{
    /// <summary>
    /// PieceKeyOf ORs this value into a compartment id and expects to get PieceKey back. That holds
    /// only while the slot field sits in the low bits and this value fills them. A kind with 15 or
    /// more compartments would have a real compartment whose id equals its piece's key.
    /// </summary>
    private const int WholeSlot = 15;
    /// <summary>The most damage one client request may deal.</summary>
    private const float MaxDamagePerRequest = 2_000f;

    /// <summary>
    /// A mob's strike, as a share of its normal damage. A furnished building
    /// is shelter: left unthrottled, a pack clears a small house and takes its
    /// beds with it. A fraction is one blow's worth, not none.
    /// </summary>
    public const float MobShare = 0.25f;

    /// <summary>
    /// What a <i>piece</i> hands a mob is a handle from the same sign space
    /// the world fixtures use, packed far below zero.
    /// </summary>
    private const int MobHandleStride = 64;
    /// <summary>
    /// Handles run from int.MinValue upward as buildingId * 64 + index, and only those below this
    /// ceiling decode, so a building id must stay under 2^30 / 64 = 16,777,216. Building 3, piece 5
    /// gives int.MinValue + 197, and 197 decodes back as 197 / 64 = 3 and 197 % 64 = 5. Every
    /// handle is negative, so 0 never names a piece.
    /// </summary>
    private const int MobHandleCeiling = int.MinValue / 2;

    /// <summary>The node's name in the scene tree.</summary>
    public const string NodeName = "Furniture";

    /// <summary>
    /// Streaming is by where you are, exactly as props are. The in/out gap is
    /// the hysteresis that keeps a piece from flickering at the edge.
    /// </summary>
    private const float DoorStreamIn = 3.5f;
    private const float DoorStreamOut = 5.5f;
    private const float RestreamDistance = 1f;
    private const int BuildsPerFrame = 4;
    /// <summary>The height of one storey.</summary>
    private const float StoreyRise = 2.7f;

    /// <summary>How far a player can reach a piece of furniture.</summary>
    public const float Reach = 3.2f;

    /// <summary>
    /// Ten in-game days. A looted compartment stays empty, and a broken piece
    /// stays gone, for this long.
    /// </summary>
    public const double RestockDays = 10f;

    /// <summary>
    /// Piece key to the in-game second it broke. Entries are not removed when they expire: IsBroken
    /// and Recent compare against RestockSeconds instead.
    /// </summary>
    private readonly Dictionary<long, double> _broken = new();
    /// <summary>
    /// Only the authority adds to this, and Save does not write it, so part damage lasts only for
    /// the session. An entry is cleared the moment its piece breaks.
    /// </summary>
    private readonly Dictionary<long, float> _wounds = new();

    public static FurnitureField? Current { get; private set; }
    private SettlementNetwork? _indexedFor;
    private readonly Dictionary<int, SettlementBuilding> _byId = new();
    private readonly Dictionary<int, List<FurniturePlacement>> _plans = new();
    private FurnitureStore? _store;

    /// <summary>Which compartments are currently pulled out.</summary>
    private readonly HashSet<long> _open = new();
    /// <summary>
    /// Compartment id to the in-game second it was emptied. Like _broken, it expires by age rather
    /// than by removal.
    /// </summary>
    private readonly Dictionary<long, double> _looted = new();

    /// <summary>What is in the world right now: each streamed storey of a
    /// building, with the compartments it holds.</summary>
    private readonly Dictionary<long, (Node3D Body, List<long> Compartments)> _standing = new();

    /// <summary>
    /// This holds only compartments in streamed-in storeys. Entries leave when their storey streams
    /// out or their piece breaks, so a missing id does not mean an unknown one.
    /// </summary>
    private readonly Dictionary<long, FurnitureCompartment> _compartments = new();

    // The streaming queue.
    private readonly Queue<(SettlementBuilding Building, int Storey)> _pending = new();
    /// <summary>
    /// This set mirrors _pending, so a slice is never queued twice. An entry dequeued after its key
    /// has left the set is dropped without being built.
    /// </summary>
    private readonly HashSet<long> _queued = new();
    /// <summary>
    /// float.MaxValue makes the first distance test fail, so the first frame with a target always
    /// restreams. The door and town-piece handlers reset it to this value for the same effect.
    /// </summary>
    private Vector3 _lastStreamAt = new(float.MaxValue, 0f, float.MaxValue);

    private readonly RandomNumberGenerator _lootRng = new();
    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;

    /// <summary>The node to stream around — the player's own body while playing,
    /// the stand-in while the world is being made. Settable any time before the
    /// next frame; nothing crosses the wire.</summary>
    public Node3D? Target { get; set; }

    /// <summary>A compartment opened or shut: its id, whether it is open, and
    /// whether the change should skip its animation.</summary>
    public event Action<long, bool, bool>? Changed;

    // --- SETTINGS ---------------------------------------------------------

    private static long SliceKey(int buildingId, int level) => ((long)buildingId << 8) | (uint)(level & 0xFF);

    /// <summary>
    /// Which storey of the building a <i>piece</i> is on, recovered from its
    /// own height.
    /// </summary>
    private static int LevelOf(SettlementBuilding building, float y)
        => (int)Mathf.Round((y - building.FloorY) / StoreyRise);
    public int StandingCount => _standing.Count;
    public IReadOnlyDictionary<long, FurnitureCompartment> Compartments => _compartments;
    public bool IsOpen(long id) => _open.Contains(id);
    private static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0d;
    private static double RestockSeconds => RestockDays * TimeManager.SecondsPerDay;
    public bool IsEmptied(long id) => _looted.TryGetValue(id, out double at) && Now() - at < RestockSeconds;

    // --- NODE -------------------------------------------------------------

    public override void _Ready()
    {
        Current = this;
        Changed += OnChanged;
        // A piece of a town building going down or back up can change what
        // should be streamed.
        TownDamageField.PieceChanged += OnTownPieceChanged;
        // Authored gates and town breaches share one open/close signal; bump the stream anchor so
        // any furnished building whose door changed re-streams without heavy per-building tracking.
        BuildField.SettlementDoorChanged += OnSettlementDoorChanged;
    }

    public override void _ExitTree()
    {
        Save();
        // The clock is released so it is not left running 50 times fast after this node goes.
        ReleaseClock();
        Changed -= OnChanged;
        TownDamageField.PieceChanged -= OnTownPieceChanged;
        BuildField.SettlementDoorChanged -= OnSettlementDoorChanged;
        _doorsOfBuilding.Clear();
        _compartments.Clear();
        FurnitureArt.Release();
        if (Current == this) Current = null;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest) Save();
    }

    private SettlementBuilding? BuildingOf(SettlementNetwork civil, int id)
    {
        // Plans are cached by building id, so they belong to one network. A different network
        // instance clears both maps before either is read.
        if (!ReferenceEquals(_indexedFor, civil))
        {
            _byId.Clear();
            _plans.Clear();
            foreach (var b in civil.Buildings) _byId[b.Id] = b;
            _indexedFor = civil;
        }
        return _byId.GetValueOrDefault(id);
    }

    private List<FurniturePlacement> PlanOf(SettlementBuilding building)
    {
        if (!_plans.TryGetValue(building.Id, out var plan))
        {
            plan = SettlementFurnishing.Furnish(building);
            _plans[building.Id] = plan;
        }
        return plan;
    }

    /// <summary>
    /// A key decodes to a piece and one of its compartments, or to nothing.
    /// A server is never obliged to believe what a client decodes, so every
    /// part of the key is checked against the building's plan.
    /// </summary>
    public bool TryResolve(long id, out FurniturePlacement piece, out Compartment part)
    {
        piece = default;
        part = default;
        var world = WorldRuntime.Current;
        if (world is null) return false;
        var (building, index, slot) = SettlementFurnishing.Unpack(id);
        var network = BuildingOf(world.Field.Civil, building);
        if (network is null) return false;
        var plan = PlanOf(network);
        if (index >= plan.Count) return false;
        var parts = SettlementFurnishing.CompartmentsOf(plan[index].Kind);
        if (slot >= parts.Length) return false;
        piece = plan[index];
        part = parts[slot];
        return true;
    }

    public override void _Process(double delta)
    {
        // At most four storeys are built per frame, spreading the cost of a walk into a town
        // across frames.
        for (int i = 0; i < BuildsPerFrame && _pending.Count > 0; i++)
        {
            var (building, storey) = _pending.Dequeue();
            if (!_queued.Remove(SliceKey(building.Id, storey))) continue;   // Told to go while still queued
            Furnish(building, storey);
        }
        // Sleep runs before the target checks below, so the night still advances and bodies still
        // reconcile while there is no target.
        if (IsAuthority) StepSleepAuthority();
        StepSleepBodies();
        if (Target is null || !GodotObject.IsInstanceValid(Target)) return;
        var world = WorldRuntime.Current;
        if (world?.Field?.Civil is null || !world.Field.Civil.BuildingsReady) return;
        var around = Target.GlobalPosition;
        // Restreaming waits until the target has moved 1 m. The change handlers force the next
        // frame through by resetting _lastStreamAt.
        if (around.DistanceSquaredTo(_lastStreamAt) < RestreamDistance * RestreamDistance) return;
        _lastStreamAt = around;
        Restream(world.Field.Civil, around);
    }

    private void Restream(SettlementNetwork civil, Vector3 around)
    {
        // Rebuild the id→building map before the despawn pass below reads it;
        // Furnish re-enters BuildingOf but finds the map already current.
        BuildingOf(civil, -1);
        List<long>? sent = null;
        foreach (var (id, (body, compartments)) in _standing)
        {
            if (!_byId.TryGetValue((int)(id >> 8), out var building)
                || !Wanted(building, (int)(id & 0xFF), around, standing: true))
            {
                foreach (var compartment in compartments) _compartments.Remove(compartment);
                StreamFade.OutAndFree(body);
                (sent ??= new()).Add(id);
            }
        }
        // Removal waits for the loop to end, because a Dictionary cannot be changed while it is
        // being enumerated.
        if (sent is not null) foreach (var id in sent) _standing.Remove(id);

        foreach (var building in civil.Buildings)
        {
            float dx = building.X - around.X, dz = building.Z - around.Z;
            // A coarse cull by distance, wider than any door reach, taken before the per-storey
            // tests.
            float radius = building.Reach + DoorStreamIn + 2f;
            if (dx * dx + dz * dz > radius * radius) continue;
            int levels = SettlementFurnishing.StoreysOf(building);
            for (int level = 0; level < levels; level++)
            {
                long id = SliceKey(building.Id, level);
                // New slices use the tighter, standing: false margins.
                if (_standing.ContainsKey(id) || !Wanted(building, level, around, standing: false)) continue;
                if (_queued.Add(id)) _pending.Enqueue((building, level));
            }
        }
    }

    /// <summary>Each building's doorway pieces, cached: the door's id, where it
    /// stands, and its piece index.</summary>
    private readonly Dictionary<int, List<(long Id, Vector3 World, int PieceIndex)>> _doorsOfBuilding = new();

    private List<(long Id, Vector3 World, int PieceIndex)> DoorsOf(SettlementBuilding building)
    {
        if (!_doorsOfBuilding.TryGetValue(building.Id, out var list))
        {
            list = new();
            for (int i = 0; i < building.Pieces.Length; i++)
            {
                var placement = building.Pieces[i];
                if (!SettlementDoor.IsDoorway(placement.Piece)) continue;
                list.Add((SettlementDoor.Pack(building.Id, i),
                    new Vector3(placement.X, placement.Y, placement.Z), i));
            }
            _doorsOfBuilding[building.Id] = list;
        }
        return list;
    }

    private static bool IsDoorOpen(SettlementBuilding building, long doorId, int pieceIndex)
    {
        if (BuildField.Current?.IsSettlementDoorOpen(doorId) == true) return true;
        // A doorway whose piece has been knocked down is open too.
        return TownDamageField.Current?.IsDown(building.Id, pieceIndex) == true;
    }

    private bool Wanted(SettlementBuilding building, int level, Vector3 around, bool standing)
    {
        if (!FloorStands(building, level)) return false;
        int storeys = SettlementFurnishing.StoreysOf(building);
        if (level >= storeys) return false;
        float floor = building.FloorY + level * StoreyRise;
        // To count as inside, a newcomer must be 0.2 m within the footprint test, while a standing
        // slice holds out to 0.8 m.
        float inside = standing ? 0.8f : 0.2f;
        if (!(around.Y >= building.FloorY - 0.5f && around.Y <= building.FloorY + storeys * StoreyRise + 0.8f
            && building.Covers(around.X, around.Z, inside)))
        {
            // Outside the building only the ground floor streams, and only
            // for someone close to an open doorway.
            if (level != 0) return false;
            // A slice comes in within 3.5 m of an open door and stays until 5.5 m.
            float reach0 = standing ? DoorStreamOut : DoorStreamIn;
            float reach2 = reach0 * reach0;
            bool anyDoor = false;
            var doors = DoorsOf(building);
            // A building with no doorway pieces falls back to a margin around its footprint.
            if (doors.Count == 0)
            {
                anyDoor = building.Covers(around.X, around.Z, reach0);
            }
            else
            {
                foreach (var (doorId, doorAt, pieceIndex) in doors)
                {
                    if (!IsDoorOpen(building, doorId, pieceIndex))
                        continue;
                    float dxD = around.X - doorAt.X, dyD = around.Y - doorAt.Y, dzD = around.Z - doorAt.Z;
                    // Only the horizontal distance counts against the reach. The 2.5 m vertical
                    // limit keeps a door on another level from counting.
                    if (dxD * dxD + dzD * dzD <= reach2 && Mathf.Abs(dyD) <= 2.5f)
                    { anyDoor = true; break; }
                }
            }
            return anyDoor;
        }
        // A staircase is not a room and nailing it to either end decks it to
        // that one: climbing is the only way between the decks, so the piece
        // has to follow the man along it. Bounded like everything else here:
        // one flight, over its own footprint and its two half-landings.
        float flightMargin = standing ? 0.6f : 0.4f;
        float floorHi = standing ? 0.2f : -0.3f;
        // With FloorY 0, storey 1's floor is at 2.7. A standing slice keeps [2.1, 5.6), and a new
        // one needs [2.3, 5.1).
        if (around.Y >= floor - flightMargin && around.Y < floor + StoreyRise + floorHi)
            return true;
        // The flight below this storey lands on it.
        if (level > 0 && IsOnFlight(building, level - 1, around, standing)) return true;
        // The flight from this storey leads up, and none exists from the top storey.
        if (level + 1 < storeys && IsOnFlight(building, level, around, standing)) return true;
        return false;
    }

    /// <summary>
    /// Is the man on the given flight, in the building's own frame: the same
    /// rule the placer uses to keep a seat off the well. The flights are
    /// mirrored within the parity, so an odd storey has its well on the south
    /// and an even one on the north.
    /// </summary>
    private static bool IsOnFlight(SettlementBuilding building, int flight, Vector3 around, bool standing)
    {
        // A plan too small to hold a flight gets no well either.
        if (building.Width < 7.9f) return false;
        float dx = around.X - building.X, dz = around.Z - building.Z;
        // This rotates the offset into the building's frame, with lx across the width and lz along
        // the depth.
        float lx = dx * building.ForwardZ - dz * building.ForwardX;
        float lz = dx * building.ForwardX + dz * building.ForwardZ;
        float floor = building.FloorY + flight * StoreyRise;
        float flightMargin = standing ? 0.6f : 0.4f;
        if (around.Y < floor - flightMargin || around.Y > floor + StoreyRise + flightMargin) return false;
        float edge = standing ? 0.8f : 0.3f;
        // A flight occupies the 8 m beginning at the building's -Width/2 edge, which is why a plan
        // under about 8 m wide has none.
        if (lx < -building.Width * 0.5f - edge || lx > -building.Width * 0.5f + 8f + edge) return false;
        int courses = (int)Mathf.Round(building.Depth / 2f);
        // Even flights, and every flight of a building one course deep, are on the north side.
        // Depth 6 gives 3 courses, so flight 1 is on the south: lz >= 3 - 2.5 - halfIn.
        bool inNorth = flight % 2 == 0 || courses <= 1;
        float halfIn = standing ? 0.8f : 0.4f;
        return inNorth
            ? lz <= -building.Depth * 0.5f + 2.5f + halfIn
            : lz >= building.Depth * 0.5f - 2.5f - halfIn;
    }

    /// <summary>
    /// A floor only stands while its support is up. Walls don't count: a
    /// collapsed wall leaves a useful opening, but a storey whose floor piece
    /// is down has nothing left to hold its furniture.
    /// </summary>
    private static bool FloorStands(SettlementBuilding building, int level)
    {
        var damage = TownDamageField.Current;
        // This is the fast path while no town piece at all is down.
        if (damage is null || damage.DownCount <= 0) return true;
        for (int i = 0; i < building.Pieces.Length; i++)
        {
            var placement = building.Pieces[i];
            if (!damage.IsDown(building.Id, i)) continue;
            if (LevelOf(building, placement.Y) != level) continue;
            // An id the item database does not know is skipped, so it never counts as a floor.
            if (!ItemDatabase.Has(placement.Piece)) continue;
            if (BuildKinds.Of(ItemDatabase.Get(placement.Piece)) == Zalteno.Core.World.Building.BuildKind.Floor) return false;
        }
        return true;
    }

    /// <summary>Invalidate the restream cache so the next frame sees a door's
    /// new state without waiting for Target to move more than the 1 m threshold.</summary>
    private void OnSettlementDoorChanged(long id, bool open, bool immediate) =>
        _lastStreamAt = new Vector3(float.MaxValue, 0f, float.MaxValue);

    /// <summary>
    /// A town piece went down or came back up: re-decide the streaming on the
    /// next frame.
    /// </summary>
    private void OnTownPieceChanged(long key, bool standing) =>
        _lastStreamAt = new Vector3(float.MaxValue, 0f, float.MaxValue);

    private void Furnish(SettlementBuilding building, int level)
    {
        long id = SliceKey(building.Id, level);
        // A slice dequeued after it already stood is not built twice.
        if (_standing.ContainsKey(id)) return;
        var root = new Node3D { Name = $"Furnished{building.Id}_{level}" };
        var made = new List<FurnitureCompartment>();
        bool hasVolume = !LaunchOptions.Headless;
        foreach (var piece in PlanOf(building))
        {
            if (LevelOf(building, piece.Y) != level) continue;
            // A broken piece stays out of the rebuilt storey until its restock time passes.
            if (IsBroken(PieceKey(building.Id, piece.Index))) continue;
            // _open.Contains lets each compartment be built already in its recorded state.
            root.AddChild(FurnitureArt.Build(building.Id, piece, hasVolume, _open.Contains, made));
        }
        var pieceIds = new List<long>(made.Count);
        foreach (var part in made)
        {
            _compartments[part.CompartmentId] = part;
            pieceIds.Add(part.CompartmentId);
        }
        AddChild(root);
        StreamFade.In(root);
        _standing[id] = (root, pieceIds);
    }

    private void OnChanged(long id, bool open, bool immediate)
    {
        // A compartment that is not streamed in has only its _open entry, and Furnish picks that
        // up when the storey streams in.
        if (!_compartments.TryGetValue(id, out var part) || !GodotObject.IsInstanceValid(part)) return;
        part.SetOpen(open, immediate);
        // Not at spawn — a world of furniture would cue two hundred sounds at
        // once.
        if (!immediate) Sfx.Play(SfxCue.Place, part.GlobalPosition, -6f);
    }

    // --- INTERACTING ------------------------------------------------------

    /// <summary>Ask for a compartment to be opened or shut. Locking does not
    /// exist yet, so this is the whole of what use can ask of one.</summary>
    public void RequestToggle(long id)
    {
        if (IsAuthority) { ServerToggle(id); return; }
        // In Godot's high-level multiplayer, peer 1 is the host.
        RpcId(1, MethodName.SubmitToggle, id);
    }

    public bool ServerToggle(long id)
    {
        if (!IsAuthority || !TryResolve(id, out var piece, out var compartment)) return false;
        // Add returns false when the compartment is already open, so that case is a close.
        bool opens = _open.Add(id);
        if (!opens) _open.Remove(id);
        Changed?.Invoke(id, opens, false);
        // The Rpc does not call locally, so the host applied the change through Changed just
        // above.
        Rpc(MethodName.Swung, id, opens);
        // A compartment is stocked the first time it's opened — never locked
        // away unseen, never refilled once it has been looked in.
        if (opens && !IsEmptied(id))
        {
            double at = Now();
            _looted[id] = at;
            Rpc(MethodName.Emptied, id, at);
            SpillLoot(piece, compartment);
        }
        return true;
    }

    /// <summary>What to roll for a piece: a store's furniture holds stock,
    /// wardrobes and dressers hold clothes, and anything else in a kitchen
    /// holds what a kitchen does (see <see cref="FurnitureLoot"/>).</summary>
    public static string PlaceOf(FurniturePlacement piece)
    {
        // A store's room wins over the piece's kind.
        if (piece.Room == "store") return "store";
        return piece.Kind switch
        {
            FurnitureKind.Wardrobe or FurnitureKind.Dresser => "clothes",
            FurnitureKind.Nightstand => "drawer",
            _ => piece.Room == "kitchen" ? "kitchen" : "drawer",
        };
    }

    /// <summary>
    /// What a pull gives up: items dropped just in front of the mouth of the
    /// compartment, so they settle on whatever actually is there.
    /// </summary>
    private void SpillLoot(FurniturePlacement piece, Compartment part)
    {
        var world = WorldRuntime.Current;
        if (world is null) return;
        // This is the piece's distance from the world origin as a share of the world radius: a
        // piece at (300, 400) in a radius of 1000 gives 0.5. The Max(1) keeps a zero or tiny
        // radius from blowing up the division.
        float radius = Mathf.Sqrt(piece.X * piece.X + piece.Z * piece.Z) / Mathf.Max(1f, world.Preset.WorldRadius);
        var items = FurnitureLoot.Roll(PlaceOf(piece), radius, _lootRng);
        var from = SettlementFurnishing.CompartmentPosition(piece, part);
        var forward = new Vector3(piece.ForwardX, 0f, piece.ForwardZ);
        var right = new Vector3(piece.ForwardZ, 0f, -piece.ForwardX);
        for (int i = 0; i < items.Count; i++)
        {
            // Side by side across the mouth, so they don't land on each other.
            float sideways = (i - (items.Count - 1) * 0.5f) * 0.22f;
            var at = from + forward * 0.3f + right * sideways + Vector3.Up * 0.08f;
            Session.Drops.ServerSpawn(items[i], at, forward * 0.6f, Vector3.Zero);
        }
        GD.Print($"[furniture] {piece.Kind} ({piece.Room}, {radius:0.00} out) gave up "
            + (items.Count == 0 ? "nothing" : string.Join(", ", items.ConvertAll(s => $"{s.Count}x {s.ItemId}"))));
    }

    // --- DURABILITY -------------------------------------------------------

    /// <summary>The key of a whole piece, as opposed to one of its compartments.</summary>
    public static long PieceKey(int buildingId, int index) => SettlementFurnishing.Pack(buildingId, index, WholeSlot);

    /// <summary>The whole piece a compartment belongs to.</summary>
    public static long PieceKeyOf(long id) => id | WholeSlot;

    /// <summary>A piece's hit points: the bigger the piece, the more it takes.</summary>
    public static float MaxHealthOf(FurnitureKind kind) => kind switch
    {
        FurnitureKind.Chair => 25f,
        FurnitureKind.Nightstand => 35f,
        FurnitureKind.Table or FurnitureKind.Cupboard => 50f,
        FurnitureKind.Bookshelf or FurnitureKind.Dresser or FurnitureKind.Counter => 60f,
        _ => 80f,
    };

    public bool IsBroken(long pieceKey) =>
        _broken.TryGetValue(pieceKey, out var at) && Now() - at < RestockSeconds;

    public static bool TryKeyOf(GodotObject collider, out long key)
    {
        if (collider is FurnitureBody body) { key = body.PieceKey; return true; }
        if (collider is FurnitureCompartment compartment)
        {
            // Hitting a compartment damages the whole piece it belongs to.
            key = PieceKeyOf(compartment.CompartmentId);
            return true;
        }
        key = 0L;
        return false;
    }

    /// <summary>A whole-piece key decoded to its building and plan entry.</summary>
    public bool TryResolvePiece(long key, out SettlementBuilding building, out FurniturePlacement piece)
    {
        building = null!;
        piece = default;
        var world = WorldRuntime.Current;
        if (world is null) return false;
        var (buildingId, index, slot) = SettlementFurnishing.Unpack(key);
        // Compartment ids are refused here, and only whole-piece keys resolve.
        if (slot != WholeSlot) return false;
        var found = BuildingOf(world.Field.Civil, buildingId);
        if (found is null) return false;
        var plan = PlanOf(found);
        if (index >= plan.Count) return false;
        building = found;
        piece = plan[index];
        return true;
    }

    /// <summary>
    /// What a piece has left: 0 once it is broken, or if the key names no
    /// piece at all.
    /// </summary>
    public float HealthOf(long key)
    {
        if (!TryResolvePiece(key, out var _, out var piece) || IsBroken(key)) return 0f;
        return MaxHealthOf(piece.Kind) - _wounds.GetValueOrDefault(key);
    }

    /// <summary>
    /// Every unbroken piece whose centre lies within <paramref name="radius"/>
    /// of <paramref name="centre"/>, appended as key, world position, and
    /// half its larger extent — from the building's plan, never a body, so a
    /// piece that is not streamed in counts just the same.
    /// </summary>
    public void PiecesWithin(Vector3 centre, float radius, List<(long, Vector3, float)> into)
    {
        var world = WorldRuntime.Current;
        if (world is null) return;
        var civil = world.Field.Civil;
        float radiusSquared = radius * radius;
        foreach (int bid in civil.BuildingIdsNear(centre.X, centre.Z))
        {
            var building = BuildingOf(civil, bid);
            // The extra 0.5 m lets a piece just past the footprint still be found.
            if (building is null || !building.Covers(centre.X, centre.Z, radius + 0.5f)) continue;
            foreach (var piece in PlanOf(building))
            {
                long key = PieceKey(building.Id, piece.Index);
                var (width, tall, depth) = SettlementFurnishing.SizeOf(piece.Kind);
                var at = new Vector3(piece.X, piece.Y + tall * 0.5f, piece.Z);
                if (at.DistanceSquaredTo(centre) > radiusSquared || IsBroken(key)) continue;
                into.Add((key, at, Mathf.Max(width, depth) * 0.5f));
            }
        }
    }

    /// <summary>
    /// A piece as a mob sees it: the handle of the nearest unbroken piece in
    /// reach, or 0 if there is none.
    /// </summary>
    public int MobHandleNear(Vector3 position, float radius)
    {
        var world = WorldRuntime.Current;
        if (world is null) return 0;
        var civil = world.Field.Civil;
        int best = 0;
        // The search starts at radius squared, so only a piece inside the radius can win. On a tie
        // the first piece found is kept.
        float bestDistance = radius * radius;
        foreach (int bid in civil.BuildingIdsNear(position.X, position.Z))
        {
            var building = BuildingOf(civil, bid);
            if (building is null || !building.Covers(position.X, position.Z, radius + 0.5f)) continue;
            foreach (var piece in PlanOf(building))
            {
                var (width, tall, depth) = SettlementFurnishing.SizeOf(piece.Kind);
                // A piece index of 64 or more would spill into the next building's range of
                // handles, so such pieces are never offered to a mob.
                if (piece.Index >= MobHandleStride) continue;
                if (position.Y < piece.Y - 1f || position.Y > piece.Y + tall + 0.5f) continue;
                float dx = position.X - piece.X, dz = position.Z - piece.Z;
                // This is the distance from the mob to the piece's footprint, a rectangle turned
                // to the piece's facing. It is 0 inside the footprint. For a piece 1 m wide,
                // standing 0.8 m along its width axis gives ox = 0.8 - 0.5 = 0.3.
                float local = dx * piece.ForwardZ - dz * piece.ForwardX;
                float across = dx * piece.ForwardX + dz * piece.ForwardZ;
                float ox = Mathf.Max(0f, Mathf.Abs(local) - width * 0.5f);
                float oz = Mathf.Max(0f, Mathf.Abs(across) - depth * 0.5f);
                float inside = ox * ox + oz * oz;
                if (inside >= bestDistance || IsBroken(PieceKey(building.Id, piece.Index))) continue;
                bestDistance = inside;
                best = MobHandle(building.Id, piece.Index);
            }
        }
        return best;
    }

    internal static int MobHandle(int buildingId, int index) =>
        int.MinValue + buildingId * MobHandleStride + index;

    public static bool FromMobHandle(int handle, out long key)
    {
        key = 0L;
        // Anything at or above the ceiling belongs to another handle space, and so is refused.
        if (handle >= MobHandleCeiling) return false;
        int encoded = handle - int.MinValue;
        key = PieceKey(encoded / MobHandleStride, encoded % MobHandleStride);
        return true;
    }

    /// <summary>One of a mob's swings at a piece it has reached: the same
    /// authority that owns breaking owns this.</summary>
    public void ServerMobStrike(int handle, float damage)
    {
        if (FromMobHandle(handle, out long key)) ServerDamage(key, damage * MobShare);
    }

    public void RequestDamage(long key, float damage)
    {
        if (IsAuthority) { ServerDamage(key, damage); return; }
        RpcId(1, MethodName.SubmitDamage, key, damage);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDamage(long key, float damage)
    {
        // NaN has to be stopped here: ServerDamage's "damage <= 0" test is false for NaN, so it
        // would let NaN through into the stored wounds.
        if (!IsAuthority || !float.IsFinite(damage)) return;
        if (!TryResolvePiece(key, out _, out var piece)) return;
        // Judged from where the striker's body really is, by the session's own
        // record of every body, against the piece's centre and its size.
        var (width, tall, depth) = SettlementFurnishing.SizeOf(piece.Kind);
        var at = new Vector3(piece.X, piece.Y + tall * 0.5f, piece.Z);
        // The reach is 3.2 m plus 1 m of slack plus half the piece's larger extent.
        float reach = Reach + 1f + Mathf.Max(width, depth) * 0.5f;
        // A sender with no recorded body is refused.
        if (!Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body)
            || body.GlobalPosition.DistanceSquaredTo(at) > reach * reach) return;
        // One request is clamped to MaxDamagePerRequest.
        ServerDamage(key, Mathf.Min(damage, MaxDamagePerRequest));
    }

    public bool ServerDamage(long key, float damage)
    {
        // Zero or negative damage, and blows on an already broken piece, do nothing.
        if (!IsAuthority || damage <= 0f || IsBroken(key)) return false;
        if (!TryResolvePiece(key, out var building, out var piece)) return false;
        float wounds = _wounds.GetValueOrDefault(key) + damage;
        if (wounds < MaxHealthOf(piece.Kind)) { _wounds[key] = wounds; return false; }
        _wounds.Remove(key);

        double at = Now();
        // Whatever it still held spills out, and counts as looted.
        _broken[key] = at;
        var parts = SettlementFurnishing.CompartmentsOf(piece.Kind);
        for (int c = 0; c < parts.Length; c++)
        {
            long part = SettlementFurnishing.Pack(building.Id, piece.Index, c);
            if (IsEmptied(part)) continue;
            _looted[part] = at;
            Rpc(MethodName.Emptied, part, at);
            SpillLoot(piece, parts[c]);
        }
        if (piece.Kind is FurnitureKind.Bed)
        {
            long bedId = FurnitureBed.IdOf(building.Id, piece);
            // The copy is needed because ServerWake removes entries from _sleepers during the
            // loop.
            foreach (var (peerId, slept) in new List<KeyValuePair<long, long>>(_sleepers))
                if (slept == bedId) ServerWake(peerId);
        }
        // Chairs and nightstands drop no wood.
        if (piece.Kind is not (FurnitureKind.Chair or FurnitureKind.Nightstand))
            Session.Drops.ServerSpawn(
                new ItemStack("wood_log"),
                new Vector3(piece.X, piece.Y + 0.4f, piece.Z), Vector3.Up * 0.5f, Vector3.Zero);
        GD.Print($"[furniture] {piece.Kind} {building.Id}/{piece.Index} smashed");
        // The Rpc does not run on the host, so the host applies the break itself on the next line.
        Rpc(MethodName.Smashed, key, at);
        ApplyBroken(key, at);
        return true;
    }

    /// <summary>Every peer takes a broken piece out of the world and closes
    /// its compartments, so it is not streamed back in standing.</summary>
    private void ApplyBroken(long key, double at, bool immediate = false)
    {
        // The break is recorded even when the key no longer resolves.
        _broken[key] = at;
        if (!TryResolvePiece(key, out var building, out var piece)) return;
        int parts = SettlementFurnishing.CompartmentsOf(piece.Kind).Length;
        // The compartments are shut, so the piece returns closed once it restocks.
        for (int c = 0; c < parts; c++) _open.Remove(SettlementFurnishing.Pack(building.Id, piece.Index, c));
        if (_standing.TryGetValue(SliceKey(building.Id, LevelOf(building, piece.Y)), out var standing))
        {
            for (int c = 0; c < parts; c++)
            {
                long part = SettlementFurnishing.Pack(building.Id, piece.Index, c);
                _compartments.Remove(part);
                standing.Compartments.Remove(part);
            }
            // The lookup is by node name. With no node of that name, nothing is freed.
            standing.Body.GetNodeOrNull($"Furniture{piece.Index}")?.QueueFree();
        }
        // Replay passes true, so pieces that broke before the client joined vanish without debris
        // or sound.
        if (immediate) return;
        // A piece breaking now gets debris and a thud; one replayed from the
        // past just disappears.
        var (width, tall, depth) = SettlementFurnishing.SizeOf(piece.Kind);
        var at2 = new Vector3(piece.X, piece.Y + tall * 0.5f, piece.Z);
        DebrisFX.Spawn(DebrisFX.Material.Wood, at2, Vector3.Up, 1.5f, 1f, new Vector3(width, tall, depth) * 0.5f, 1.5f);
        Sfx.Play(SfxCue.PieceBreak, at2);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Smashed(long key, double at)
    {
        // The RPC is AnyPeer, so anything not sent by peer 1 is ignored.
        if (FromHost()) ApplyBroken(key, at);
    }

    /// <summary>Whether the call being handled came from the host.</summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    // --- SAVING -----------------------------------------------------------

    public void Load()
    {
        // Only the authority keeps a store, and it loads once.
        if (!IsAuthority || _store is not null) return;
        _store = FurnitureStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach (long id in _store.Open) _open.Add(id);
        foreach (var (compartment, at) in _store.Looted) _looted[compartment] = at;
        foreach (var (piece, at) in _store.Broken) _broken[piece] = at;
    }

    public void Save()
    {
        if (_store is null) return;
        // Expired looted and broken records are left out of the file.
        _store.Save(_open, Recent(_looted), Recent(_broken));
    }

    private static Dictionary<TKey, double> Recent<TKey>(Dictionary<TKey, double> times) where TKey : notnull
    {
        double at = Now();
        var recent = new Dictionary<TKey, double>();
        foreach (var (id, then) in times) if (at - then < RestockSeconds) recent[id] = then;
        return recent;
    }

    /// <summary>
    /// Everything that is still there reaches a newly-arrived client — open,
    /// already looted or not, which pieces are broken, and who is asleep in
    /// what.
    /// </summary>
    public void SendExistingTo(long peerId)
    {
        SendSleepersTo(peerId);
        // Sleepers are sent first, even when there is no furniture state to replay.
        if (!IsAuthority || (_open.Count == 0 && _looted.Count == 0 && _broken.Count == 0)) return;
        // Looted and broken records both carry their moment, so the client
        // restocks on the same clock as the authority.
        var (lootedIds, lootedAt) = Flatten(_looted);
        var (brokenIds, brokenAt) = Flatten(_broken);
        RpcId(peerId, MethodName.Replay, new List<long>(_open).ToArray(), lootedIds, lootedAt, brokenIds, brokenAt);
    }

    private static (long[] Ids, double[] At) Flatten(Dictionary<long, double> times)
    {
        var ids = new long[times.Count];
        var at = new double[times.Count];
        int i = 0;
        foreach (var (id, when) in times) { ids[i] = id; at[i++] = when; }
        return (ids, at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitToggle(long id)
    {
        if (!IsAuthority || !TryResolve(id, out var piece, out var compartment)) return;
        // Judged from the place the request says it came from is nobody's
        // check at all: any client could send any position. So it is judged
        // from where the body really is, by the session's own record of every
        // body.
        var at = SettlementFurnishing.CompartmentPosition(piece, compartment);
        // The reach is the same 1 m of slack past Reach, measured to the compartment itself.
        if (Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body)
            && body.GlobalPosition.DistanceSquaredTo(at) > (Reach + 1f) * (Reach + 1f)) return;
        ServerToggle(id);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Swung(long id, bool open)
    {
        if (!FromHost()) return;
        if (open) _open.Add(id); else _open.Remove(id);
        Changed?.Invoke(id, open, false);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Emptied(long id, double at)
    {
        // Recorded, not played: the loot itself is the authority's to spawn.
        if (FromHost()) _looted[id] = at;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Replay(long[] open, long[] looted, double[] at, long[] broken, double[] brokenAt)
    {
        if (!FromHost()) return;
        // Immediate, so joining plays no animations or sounds.
        foreach (var id in open) { _open.Add(id); Changed?.Invoke(id, true, true); }
        // If the two arrays differ in length, the shorter one bounds the loop.
        for (int i = 0; i < looted.Length && i < at.Length; i++) _looted[looted[i]] = at[i];
        for (int i = 0; i < broken.Length && i < brokenAt.Length; i++) ApplyBroken(broken[i], brokenAt[i], true);
    }

    // --- SLEEPING --------------------------------------------------------
    //
    // A player may lie down in a free, unbroken bed at night. While every
    // living player is asleep the authority runs the clock fast, and at a
    // wake hour drawn between 5 and 7 am everyone gets up.

    /// <summary>Who is asleep, on which bed (see <see cref="FurnitureBed"/>).
    /// A dead or departed player is woken and leaves this set.</summary>
    private readonly Dictionary<long, long> _sleepers = new();

    /// <summary>When the night ends, in in-game seconds: 5–7 am, once the
    /// first of them settles in, and held fixed until nobody is asleep any
    /// more.</summary>
    private double _wakeAt = -1d;
    private readonly RandomNumberGenerator _sleepRng = new();

    /// <summary>
    /// The sleep window wraps midnight: 18:00 to 24:00, then 00:00 to 05:00.
    /// </summary>
    public const float SleepFromHour = 18f;    // 6 pm
    public const float SleepUntilHour = 5f;    // 5 am
    public const double WakeEarliestHour = 5d; // 5 am
    public const double WakeLatestHour = 7d;   // 7 am
    public const double SleepTimeScale = 50d;
    private bool _racing;

    public IReadOnlyDictionary<long, long> Sleepers => _sleepers;

    /// <summary>Whether an id names a bed a man may lie in: a bed piece of a
    /// known building's plan.</summary>
    public bool TryResolveBed(long bedId, out FurniturePlacement piece)
    {
        piece = default;
        var world = WorldRuntime.Current;
        if (world is null) return false;
        var (building, index, slot) = SettlementFurnishing.Unpack(bedId);
        // Bed ids use slot 0, and PieceKeyOf turns one into the bed's whole-piece key.
        if (slot != 0) return false;
        var network = BuildingOf(world.Field.Civil, building);
        if (network is null) return false;
        var plan = PlanOf(network);
        if (index >= plan.Count || plan[index].Kind != FurnitureKind.Bed) return false;
        piece = plan[index];
        return true;
    }

    /// <summary>Night the player may lie down in. Asleep while the clock still
    /// points at it — a lie-in simply lasts into the morning, and the wake hour
    /// is drawn afresh every night rather than fixed in the world's data.</summary>
    public static bool IsSleepHour(float hourOfDay) => hourOfDay >= SleepFromHour || hourOfDay < SleepUntilHour;

    public bool IsBedTaken(long bedId, long exceptPeer = 0)
    {
        foreach (var (peerId, slept) in _sleepers)
            if (slept == bedId && peerId != exceptPeer) return true;
        return false;
    }

    /// <summary>Ask to lie down: the owner's own press, or a request sent to
    /// the host that still decides, with the authority's own reach check.</summary>
    public void RequestSleep(long bedId)
    {
        if (IsAuthority) { ServerSleep(Multiplayer.GetUniqueId(), bedId); return; }
        RpcId(1, MethodName.SubmitSleep, bedId);
    }

    public void RequestWake()
    {
        if (IsAuthority) { ServerWake(Multiplayer.GetUniqueId()); return; }
        RpcId(1, MethodName.SubmitWake);
    }

    /// <summary>True once the player is laid down and every peer told, false
    /// on a refusal, so the caller can say no.</summary>
    public bool ServerSleep(long peerId, long bedId)
    {
        // A peer already asleep cannot take a second bed.
        if (!IsAuthority || _sleepers.ContainsKey(peerId)) return false;
        if (!TryResolveBed(bedId, out var piece) || IsBedTaken(bedId, peerId)
            || IsBroken(PieceKeyOf(bedId))) return false;
        if (!Session.Bodies.TryGetValue(peerId, out var body)
            || body is not PlayerController player || player.IsDead || player.IsSeated) return false;
        var clock = TimeManager.Instance;
        if (clock is null || !IsSleepHour(clock.GetTimeOfDayFloat())) return false;
        var lyingOn = new Vector3(piece.X, piece.Y, piece.Z);
        // The peer must be within 4.7 m of the bed's origin.
        if (player.GlobalPosition.DistanceSquaredTo(lyingOn) > 4.7f * 4.7f) return false;
        // Only the first sleeper draws the wake hour, and later sleepers share it.
        if (_wakeAt < 0d) _wakeAt = NextWake(clock.TotalInGameSeconds);
        SetSleeping(peerId, bedId, true);
        Rpc(MethodName.Rested, peerId, bedId, true);
        GD.Print($"[sleep] peer {peerId} lies down at {clock.Hour:D2}:{clock.Minute:D2}; " +
            $"the night ends at {FormatHour(_wakeAt)}");
        return true;
    }

    /// <summary>Getting up early: lying back down is simply asking again.</summary>
    public void ServerWake(long peerId)
    {
        if (!IsAuthority || !_sleepers.TryGetValue(peerId, out long bedId)) return;
        SetSleeping(peerId, bedId, false);
        Rpc(MethodName.Rested, peerId, bedId, false);
    }

    /// <summary>A wake hour, drawn afresh tonight.</summary>
    private double NextWake(double now) => NextWakeAfter(now, _sleepRng.RandfRange((float)WakeEarliestHour, (float)WakeLatestHour));

    /// <summary>The next occurrence of a clock hour strictly after <paramref name="now"/>.</summary>
    public static double NextWakeAfter(double now, double wakeHour)
    {
        // This assumes 86,400-second days. With now = 100,000 and wakeHour 6, the hour falls at
        // 86,400 + 21,600 = 108,000. With now = 110,000 it has passed, so the answer is 194,400.
        double day = Math.Floor(now / 86400d) * 86400d;
        double at = day + wakeHour * 3600d;
        return at > now ? at : at + 86400d;
    }

    /// <summary>Wake the dead and the departed, wake everyone when the hour is
    /// due, and run the clock fast for as long as every living player is
    /// asleep.</summary>
    private void StepSleepAuthority()
    {
        var clock = TimeManager.Instance;
        if (clock is null) return;
        if (_sleepers.Count > 0)
        {
            // Departures are collected first, because ServerWake changes _sleepers.
            List<long>? departed = null;
            foreach (long peerId in _sleepers.Keys)
            {
                if (Session.Bodies.TryGetValue(peerId, out var body)
                    && body is PlayerController player && !player.IsDead) continue;
                (departed ??= new()).Add(peerId);
            }
            if (departed is not null) foreach (long peerId in departed) ServerWake(peerId);
        }
        if (_sleepers.Count > 0 && _wakeAt >= 0d && clock.TotalInGameSeconds >= _wakeAt)
        {
            GD.Print($"[sleep] morning, {clock.Hour:D2}:{clock.Minute:D2}: everyone up");
            foreach (long peerId in new List<long>(_sleepers.Keys)) ServerWake(peerId);
        }
        // The wake hour is reset once nobody sleeps, so the next night draws a fresh one.
        if (_sleepers.Count == 0) _wakeAt = -1d;

        // At least one sleeper is required: with no living bodies, EveryoneAsleep is also true.
        bool racing = _sleepers.Count > 0 && EveryoneAsleep();
        // The time scale is set only when the state changes, not every frame.
        if (racing != _racing)
        {
            _racing = racing;
            clock.SetTimeScale(racing ? SleepTimeScale : 1d);
        }
    }

    /// <summary>True while no living player is awake; the dead share the
    /// night but not its bed.</summary>
    private bool EveryoneAsleep()
    {
        int awake = 0;
        foreach (var body in Session.Bodies.Values)
        {
            if (body is not PlayerController player || player.IsDead) continue;
            // This reads the body's own state, not _sleepers.
            if (!player.IsSleeping) awake++;
        }
        return awake == 0;
    }

    private void SetSleeping(long peerId, long bedId, bool asleep)
    {
        if (asleep) _sleepers[peerId] = bedId; else _sleepers.Remove(peerId);
        Reconcile(peerId);
    }

    /// <summary>Every frame, every body is matched to its replicated night.</summary>
    private void StepSleepBodies()
    {
        // Every frame, so a body that appears after the Rested call still gets laid down.
        foreach (long peerId in Session.Bodies.Keys) Reconcile(peerId);
    }

    /// <summary>One body, to its replicated night: into its bed if it should
    /// be asleep, back on its feet beside the bed if it should not.</summary>
    private void Reconcile(long peerId)
    {
        if (!Session.Bodies.TryGetValue(peerId, out var body) || body is not PlayerController player
            || !GodotObject.IsInstanceValid(player)) return;
        bool asleep = _sleepers.TryGetValue(peerId, out long bedId);
        // The SleepBedId test keeps a sleeping body from re-entering its bed every frame.
        if (asleep && player.SleepBedId != bedId && !player.IsDead && TryResolveBed(bedId, out var piece))
            player.EnterBed(bedId, FurnitureBed.LiePose(piece));
        else if (!asleep && player.IsSleeping)
            player.LeaveBed(TryResolveBed(player.SleepBedId, out var lain)
                ? FurnitureBed.StandAt(lain) : player.GlobalPosition + Vector3.Up * 0.6f);
    }

    /// <summary>
    /// A newly-arrived peer is told who is asleep and on which bed.
    /// </summary>
    private void SendSleepersTo(long peerId)
    {
        if (!IsAuthority || _sleepers.Count == 0) return;
        var ids = new long[_sleepers.Count];
        var beds = new long[_sleepers.Count];
        int i = 0;
        foreach (var (peer, bed) in _sleepers) { ids[i] = peer; beds[i++] = bed; }
        RpcId(peerId, MethodName.ReplaySleepers, ids, beds);
    }

    /// <summary>
    /// Puts the clock back to normal speed if this node was running it fast.
    /// </summary>
    private void ReleaseClock()
    {
        // The clock is reset only if this node sped it up.
        if (!_racing) return;
        _racing = false;
        TimeManager.Instance?.SetTimeScale(1d);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitSleep(long bedId)
    {
        if (IsAuthority) ServerSleep(Multiplayer.GetRemoteSenderId(), bedId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitWake()
    {
        if (IsAuthority) ServerWake(Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Rested(long peerId, long bedId, bool asleep)
    {
        if (FromHost()) SetSleeping(peerId, bedId, asleep);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReplaySleepers(long[] peers, long[] beds)
    {
        if (!FromHost()) return;
        for (int i = 0; i < peers.Length && i < beds.Length; i++) SetSleeping(peers[i], beds[i], true);
    }

    private static double DaySeconds => 24d * TimeManager.HourSeconds;

    /// <summary>A clock reading as <c>09:05</c>, for the log.</summary>
    private static string FormatHour(double totalSeconds)
    {
        // With 3,600-second hours and 60-second minutes, 32,700 s reads 09:05.
        double inDay = totalSeconds % DaySeconds;
        return $"{(int)(inDay / TimeManager.HourSeconds):D2}:{(int)(inDay % TimeManager.HourSeconds / TimeManager.MinuteSeconds):D2}";
    }
}
