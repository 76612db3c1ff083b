using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Entities;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Towns;



/// <summary>
/// Town damage #128.
/// The host owns every decision: which pieces are down, and the one structural rule applied to a
/// whole building at once — whatever is no longer held up by the ground falls. Every piece is a
/// target, and every piece that is not passive is also a support.
/// </summary>
public sealed partial class TownDamageField : Node
{
    public const string NodeName = "TownDamage";

    /// <summary>A mob is a large thing. It must not be able to tear a wall down by itself in a few
    /// blows, but a long enough siege reaches any defence there is.</summary>
    public const float MobShare = 0.02f;

    const double HealSeconds = 24 * 3600.0;
    const double RebuildSeconds = 36 * 3600.0;
    const double RebuildJitter = 24 * 3600.0;
    /// <summary>Overnight is for what nobody is looking at. A repair in someone's face is a bug,
    /// not a feature.</summary>
    const float RebuildClearance = 80f;
    const float RebuildCheckSeconds = 5f;

    /// <summary>The host's pace: when a building stops holding the piece above it, the piece comes
    /// down on the host's clock so it falls once rather than once per frame on each machine.</summary>
    const double CollapseStepSeconds = 0.12;
    const float SaveSeconds = 60f;
    const float MaxDamagePerRequest = 2000f;

    /// <summary>How many pieces per building a mob handle can address.</summary>
    const int MobHandleStride = 4096;

    // ── state ────────────────────────────────────────────────────────────

    readonly HashSet<long> _down = new();
    /// <summary>
    /// Only the host fills this, and it is what gets saved. Clients keep only _down.
    /// </summary>
    readonly Dictionary<long, double> _downAt = new();

    /// <summary>Damage short of a knock-down and when it was last dealt; it heals back over
    /// <see cref="HealSeconds"/>.</summary>
    readonly Dictionary<long, (float amount, double at)> _wounds = new();

    /// <summary>
    /// Maps a key to the _clock time it is due to fall. This runs on the host's frame clock, while
    /// healing and rebuilding run on in-game time.
    /// </summary>
    readonly Dictionary<long, double> _collapsing = new();

    /// <summary>
    /// This is cleared only if it still points at this node, so a newer field is not cleared by an
    /// older one leaving.
    /// </summary>
    public static TownDamageField Current { get; private set; }

    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;
    public int DownCount => _down.Count;

    /// <summary>
    /// Advances only on the host, in _Process.
    /// </summary>
    double _clock;
    float _rebuildTimer;
    float _saveTimer;
    bool _dirty;
    bool _started;
    TownStore _store;

    public static event System.Action<long, bool> PieceChanged;

    // ── keys and lookups ─────────────────────────────────────────────────

    /// <summary>#128: who a key is for, settlement and door alike — see <see cref="SettlementDoor.Pack"/>.</summary>
    public static long Key(int building, int piece) => SettlementDoor.Pack(building, piece);

    /// <summary>
    /// These must stay the inverse of Pack: the piece is in the low 16 bits, the building above.
    /// </summary>
    public static int BuildingOf(long key) => (int)(key >> 16);
    public static int PieceOf(long key) => (int)(key & 0xFFFF);

    /// <summary>#128: doors are authored pieces too, with a SettlementDoor as the body (rather than
    /// TownBody) and DoorId as the key. Everything that takes a piece's key without knowing which kind
    /// it is asks here.</summary>
    public static bool TryKeyOf(GodotObject collider, int shape, out long key)
    {
        if (collider is TownBody body && body.PieceOfShape(shape, out var piece))
        {
            key = Key(body.BuildingId, piece);
            return true;
        }
        if (collider is SettlementDoor door)
        {
            key = door.DoorId;
            return true;
        }
        key = 0;
        return false;
    }

    /// <summary>The settlement piece and what it is made of — or false when the building is not one
    /// this field knows about, so a stale request never names a thing still standing. Works for
    /// doors too: a door IS a piece (<see cref="SettlementDoor.PieceIndex"/> is its place in
    /// <c>building.Pieces</c>), not a separate source of truth.</summary>
    public static bool TryPiece(long key, out SettlementBuilding building, out PiecePlacement piece, out ItemDefinition item)
    {
        building = null;
        piece = default;
        item = null;
        var runtime = WorldRuntime.Current;
        if (runtime == null) return false;
        var buildings = runtime.Field.Civil.Buildings;
        int b = BuildingOf(key), p = PieceOf(key);
        // A negative key, a building out of range, or a piece past the building's list counts as
        // unknown.
        if (key < 0 || b < 0 || b >= buildings.Count || p >= buildings[b].Pieces.Length) return false;
        building = buildings[b];
        piece = building.Pieces[p];
        // A piece whose item is not in the database counts as unknown.
        if (!ItemDatabase.Has(piece.Piece)) return false;
        item = ItemDatabase.Get(piece.Piece);
        return true;
    }

    /// <summary>How much a piece can take before it is knocked down. Its authored durability, never
    /// less than one, so a piece with no durability still takes a blow to break.</summary>
    public static float MaxHealthOf(ItemDefinition item) => Mathf.Max(1f, item.Durability);

    public bool IsDown(long key) => _down.Contains(key);
    public bool IsDown(int building, int piece) => _down.Contains(Key(building, piece));

    /// <summary>#128: A SNAPSHOT of everything currently down — not the live set, which keeps
    /// mutating after the snapshot is taken.</summary>
    public HashSet<long> SnapshotDown()
    {
        var snapshot = new HashSet<long>();
        foreach (var key in _down) snapshot.Add(key);
        return snapshot;
    }

    /// <summary>What an intact piece can still take; zero when it is down or unknown.</summary>
    public float HealthOf(long key)
    {
        if (!TryPiece(key, out _, out _, out var item)) return 0f;
        if (_down.Contains(key)) return 0f;
        return MaxHealthOf(item) - WoundOf(key, item, Now());
    }

    // ── lifecycle ────────────────────────────────────────────────────────

    public override void _Ready() => Current = this;
    public override void _ExitTree()
    {
        Save();
        if (Current == this) Current = null;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest) Save();
    }

    /// <summary>
    /// Host only: collapse, rebuild and saving run on the host's clock, and every client receives
    /// the outcome as a normal <see cref="PiecesDown"/> or <see cref="PiecesUp"/>. #128.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!IsAuthority) return;
        _clock += delta;
        StepCollapse();

        _rebuildTimer -= (float)delta;
        if (_rebuildTimer <= 0f)
        {
            _rebuildTimer = RebuildCheckSeconds;
            Rebuild();
        }

        _saveTimer -= (float)delta;
        // The timer keeps running while nothing changes. After a quiet spell, the first change is
        // saved on the next frame, and later saves come at most once a minute.
        if (_dirty && _saveTimer <= 0f)
        {
            _saveTimer = SaveSeconds;
            Save();
        }
    }

    /// <summary>
    /// Without a TimeManager the time stays 0, so wounds do not heal and nothing is rebuilt.
    /// </summary>
    static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0;

    public void Load()
    {
        // This runs only once, only on the host, and only for a world with a preset.
        if (_started || !IsAuthority || Session.WorldPresetId == null) return;
        _started = true;
        _store = TownStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach (var (key, at) in _store.Down)
        {
            _down.Add(key);
            _downAt[key] = at;
        }
        foreach (var (key, wound) in _store.Wounds) _wounds[key] = wound;
        // #128: Everything already down keeps the time it fell, so it waits out its own rebuild
        // delay rather than coming back at start-up.

        if (_down.Count > 0 || _wounds.Count > 0)
            GD.Print($"[towns] restored {_down.Count} downed and {_wounds.Count} damaged settlement piece(s) from disk");

        // Listeners hear about every restored piece, so what is shown matches the loaded state.
        foreach (var key in _down) PieceChanged?.Invoke(key, false);
    }

    public void Save()
    {
        // Does nothing before Load has run or while nothing has changed.
        if (_store == null || !_dirty) return;
        var now = Now();
        // A wound whose piece no longer exists, or that has healed, is dead weight.
        foreach (var key in _wounds.Keys.ToArray())
            if (!TryPiece(key, out _, out _, out var item) || WoundOf(key, item, now) <= 0f)
                _wounds.Remove(key);

        // The down times are saved, not just the set, so a rebuild delay survives a restart.
        _store.Capture(_downAt, _wounds);
        _store.Save();
        _dirty = false;
    }

    /// <summary>#128: A newcomer is already past the moment the host knocked each piece down, so
    /// the whole set is sent to them at once.</summary>
    public void SendExistingTo(long peerId)
    {
        // Only keys are sent. Down times stay on the host.
        if (IsAuthority && _down.Count > 0)
            RpcId(peerId, MethodName.DownReplay, _down.ToArray());
    }

    // ── damage in ────────────────────────────────────────────────────────

    /// <summary>
    /// #128: A client's report of what it did to a piece — the host weighs it against what that
    /// piece stands up to and nothing else. A door is a structural piece like any other
    /// (<see cref="TryKeyOf"/>) and takes this path unchanged.
    /// </summary>
    public void RequestDamage(long key, float damage)
    {
        if (IsAuthority) ServerDamage(key, damage);
        else RpcId(1, MethodName.SubmitDamage, key, damage);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitDamage(long key, float damage)
    {
        // Only finite damage from a peer is accepted, and it is capped per request. A piece with
        // more than 2000 durability therefore needs several reports to fall.
        if (IsAuthority && float.IsFinite(damage)) ServerDamage(key, Mathf.Min(damage, MaxDamagePerRequest));
    }

    /// <summary>The host's side of a hit on one piece.</summary>
    public bool ServerDamage(long key, float damage)
    {
        // A piece that is already down takes no more damage, and a key that names no known piece
        // is ignored.
        if (!IsAuthority || damage <= 0f || _down.Contains(key) || !TryPiece(key, out _, out var piece, out var item)) return false;
        var now = Now();
        var wound = WoundOf(key, item, now) + damage;
        if (wound < MaxHealthOf(item))
        {
            // The healed amount plus the new blow is stored with the current time, so healing
            // starts again from this value.
            _wounds[key] = (wound, now);
            _dirty = true;
            return false;
        }
        GD.Print($"[towns] {piece.Piece} {BuildingOf(key)}/{PieceOf(key)} knocked down");
        KnockDown(new[] { key });
        return true;
    }

    /// <summary>A mob's blow at the piece its handle names — scaled down, because a mob is large
    /// against a single piece.</summary>
    public void ServerMobStrike(int handle, float damage)
    {
        // For example, a blow of 50 lands as 1.
        if (FromMobHandle(handle, out var key)) ServerDamage(key, damage * MobShare);
    }

    float WoundOf(long key, ItemDefinition item, double now)
    {
        if (!_wounds.TryGetValue(key, out var wound)) return 0f;
        // A piece heals its full health over HealSeconds, whatever its size. For example, with
        // durability 100, a wound of 40 dealt twelve in-game hours ago has healed 50 and is gone.
        var healed = Math.Max(0, now - wound.at) * MaxHealthOf(item) / HealSeconds;
        return Mathf.Max(0f, wound.amount - (float)healed);
    }

    // ── the one rule ─────────────────────────────────────────────────────

    void KnockDown(IReadOnlyList<long> keys)
    {
        var now = Now();
        var newlyDown = new List<long>(keys.Count);
        var buildings = new HashSet<int>();
        foreach (var key in keys)
        {
            // Duplicate keys and pieces that are already down are skipped.
            if (!_down.Add(key)) continue;
            _downAt[key] = now;
            _wounds.Remove(key);
            // Dropping any pending collapse keeps a piece that is already down from being knocked
            // down a second time.
            _collapsing.Remove(key);
            newlyDown.Add(key);
            buildings.Add(BuildingOf(key));
        }
        if (newlyDown.Count == 0) return;
        _dirty = true;
        var downs = newlyDown.ToArray();
        // Rpc here does not run on the sender, so the host applies the same result itself on the
        // next line.
        Rpc(MethodName.PiecesDown, downs);
        ApplyDown(downs);

        foreach (var building in buildings)
        {
            var frame = FrameOf(building);
            if (frame == null) continue;
            // The cached support was worked out for the old down set. Clearing it makes the next
            // SupportOf solve again without the pieces just lost.
            frame.Support = null;
            ScheduleCollapse(frame);
        }
    }

    /// <summary>
    /// Whatever lost its support no longer rests on the ground, so it comes down — each piece on its
    /// own clock, the lower ones first, which is the order things actually go in. A piece that is
    /// held up again by the time its turn comes stays.
    /// </summary>
    void ScheduleCollapse(Frame frame)
    {
        var support = SupportOf(frame);
        var collapseFrom = float.PositiveInfinity;
        for (int i = 0; i < support.Length; i++)
            if (Falls(frame, support, i)) collapseFrom = Mathf.Min(collapseFrom, frame.Boxes[i].Bottom);

        for (int i = 0; i < support.Length; i++)
        {
            var key = Key(frame.Building.Id, i);
            // A piece already queued keeps its earlier time.
            if (!Falls(frame, support, i) || _collapsing.ContainsKey(key)) continue;
            // The lowest falling piece waits one step, and each unit of height above it adds
            // another. For example, a bottom 3 above collapseFrom comes down after 0.12 + 3 × 0.12
            // = 0.48 s.
            var delay = Mathf.Max(0f, frame.Boxes[i].Bottom - collapseFrom);
            _collapsing[key] = _clock + CollapseStepSeconds + delay * CollapseStepSeconds;
        }
    }

    bool Falls(Frame frame, float[] support, int i)
        => frame.Solid[i] && !frame.Anchored[i] && support[i] <= 0.001f && !_down.Contains(Key(frame.Building.Id, i));

    void StepCollapse()
    {
        if (_collapsing.Count == 0) return;
        List<long> fallen = null;
        // The queue is copied because entries are removed while it is walked.
        foreach (var (key, at) in _collapsing.ToArray())
        {
            if (at > _clock) continue;
            _collapsing.Remove(key);
            var frame = FrameOf(BuildingOf(key));
            // The piece is checked again against the support as it stands now. A piece propped up
            // since it was scheduled, or already knocked down, is just dropped from the queue.
            if (frame == null || !Falls(frame, SupportOf(frame), PieceOf(key))) continue;
            (fallen ??= new List<long>()).Add(key);
        }
        if (fallen != null)
        {
            GD.Print($"[towns] {fallen.Count} piece(s) of building {BuildingOf(fallen[0])} collapsed: nothing holds them up");
            // Knocking these down clears the building's cached support and reschedules it, so a
            // collapse carries on upward one wave at a time.
            KnockDown(fallen);
        }
    }

    void Rebuild()
    {
        if (_downAt.Count == 0) return;
        var now = Now();
        Dictionary<int, List<int>> due = null;
        foreach (var (key, downAt) in _downAt)
        {
            if (now < downAt + RebuildDelay(key)) continue;
            due ??= new Dictionary<int, List<int>>();
            var building = BuildingOf(key);
            if (!due.TryGetValue(building, out var list))
            {
                list = new List<int>();
                due[building] = list;
            }
            list.Add(PieceOf(key));
        }
        if (due == null) return;

        var restored = new List<long>();
        foreach (var (building, pieces) in due)
        {
            var frame = FrameOf(building);
            // A watched building is skipped whole. Its pieces keep their down time, so the next
            // check tries again.
            if (frame == null || Watched(frame.Building)) continue;
            // Bottom up: a lintel is waiting for its jambs, and putting it back first would
            // find nothing to stand on.
            pieces.Sort((a, b) => frame.Boxes[a].Bottom.CompareTo(frame.Boxes[b].Bottom));
            foreach (var piece in pieces)
            {
                var key = Key(building, piece);
                // Pieces go back one at a time and leave _down at once, so a later piece in this
                // sorted list already counts the ones restored before it. Without the bottom-up
                // sort, a lintel would be tested before its jambs and skipped.
                if (!frame.Anchored[piece] && !WouldStand(frame, piece)) continue;
                _down.Remove(key);
                _downAt.Remove(key);
                frame.Support = null;
                restored.Add(key);
            }
        }
        if (restored.Count == 0) return;
        _dirty = true;
        GD.Print($"[towns] {restored.Count} settlement piece(s) rebuilt");
        var ups = restored.ToArray();
        Rpc(MethodName.PiecesUp, ups);
        ApplyUp(ups);
    }

    static double RebuildDelay(long key)
    {
        unchecked
        {
            ulong h = (ulong)key * 0x9E3779B97F4A7C15UL;
            h ^= h >> 31;
            // The key is hashed, and its top 53 bits give a fraction in [0, 1), so each piece
            // waits 36 to 60 in-game hours. The same key always gets the same delay, even across a
            // save and load.
            return RebuildSeconds + RebuildJitter * ((h >> 11) * (1.0 / (1UL << 53)));
        }
    }

    bool Watched(SettlementBuilding building)
    {
        // Only horizontal distance counts. Height is ignored.
        var reach = building.Reach + RebuildClearance;
        var reach2 = reach * reach;
        foreach (var body in Session.Bodies.Values)
        {
            if (!GodotObject.IsInstanceValid(body)) continue;
            var p = body.GlobalPosition;
            var dx = p.X - building.X;
            var dz = p.Z - building.Z;
            if (dx * dx + dz * dz < reach2) return true;
        }
        return false;
    }

    bool WouldStand(Frame frame, int piece)
        => Supports(frame, i => i == piece || !_down.Contains(Key(frame.Building.Id, i)), GroundAt)[piece] > 0.001f;

    // ── structure for the editor (no singleton, no session) ──────────────

    /// <summary>Any piece's solid — <see cref="SettlementStructures.Solid"/> for every settlement
    /// piece alike, so the editor never knows which list a piece came from.</summary>
    public static StructureBox BoxOf(PiecePlacement piece, ItemDefinition item)
    {
        var (_, size, transform) = SettlementStructures.Solid(piece, item);
        return new StructureBox(transform.Origin, Mathf.Atan2(piece.ForwardX, piece.ForwardZ), size, item.SupportLossVertical, item.SupportLossHorizontal);
    }

    public static bool[] AnchoredIn(SettlementBuilding building, Func<float, float, float> groundAt)
        => BuildFrame(building, groundAt).Anchored;

    public static List<int> WouldFall(SettlementBuilding building, Func<float, float, float> groundAt, IReadOnlySet<int> removed)
    {
        var frame = BuildFrame(building, groundAt);
        var support = Supports(frame, i => !removed.Contains(i), groundAt);
        var falls = new List<int>();
        for (int i = 0; i < support.Length; i++)
            if (frame.Solid[i] && !removed.Contains(i) && !frame.Anchored[i] && support[i] <= 0.001f) falls.Add(i);
        return falls;
    }

    float[] SupportOf(Frame frame) => frame.Support ??= Supports(frame, i => !_down.Contains(Key(frame.Building.Id, i)), GroundAt);

    float GroundAt(float x, float z)
    {
        var terrain = Session.Runtime ?? WorldRuntime.Current;
        return terrain == null ? float.NegativeInfinity : terrain.HeightAt(x, z);
    }

    // ── the attacker's view of the same pieces ───────────────────────────

    /// <summary>
    /// #128: The nearest intact blocking piece within <paramref name="radius"/> of
    /// <paramref name="position"/>, as a mob handle. Negative on purpose: a real body path is never
    /// negative (<see cref="Entities.TargetResolver.Encode"/>), so both ranges stay unambiguous. Zero
    /// when no such piece is near — the caller falls back to a body path then.
    /// </summary>
    public int MobHandleNear(Vector3 position, float radius)
    {
        var runtime = WorldRuntime.Current;
        if (runtime == null) return 0;
        var civil = runtime.Field.Civil;
        var near = -1L;
        var best = radius * radius;
        foreach (var building in civil.BuildingIdsNear(position.X, position.Z))
        {
            var b = civil.Buildings[building];
            if (!b.Covers(position.X, position.Z, radius + 0.5f)) continue;
            // A piece past the stride cannot be encoded as a handle, so it is never chosen.
            for (int i = 0; i < b.Pieces.Length && i < MobHandleStride; i++)
            {
                var placement = b.Pieces[i];
                if (!ItemDatabase.Has(placement.Piece) || !Blocks(BuildKinds.Of(ItemDatabase.Get(placement.Piece)))) continue;
                var def = ItemDatabase.Get(placement.Piece);
                var half = def.WorldSize.X * placement.ScaleX * 0.5f;
                var height = def.WorldSize.Y * placement.ScaleY;
                // Only pieces whose height band, from one unit below their base up to their top,
                // contains the position count.
                if (position.Y < placement.Y - 1f || position.Y > placement.Y + height) continue;
                // This is the piece's width axis in XZ. Clamping the projection to half the width
                // makes "across" the squared distance to the nearest point on the piece's centre
                // segment.
                var forward = new Vector2(placement.ForwardZ, -placement.ForwardX);
                var offset = new Vector2(position.X - placement.X, position.Z - placement.Z);
                var along = Mathf.Clamp(offset.Dot(forward), -half, +half);
                var across = (offset - forward * along).LengthSquared();
                var key = Key(building, i);
                if (across < best && !_down.Contains(key)) { best = across; near = key; }
            }
        }
        // Keys are never negative here, so -1 marks "nothing found".
        return near >= 0 ? MobHandle(near) : 0;
    }

    /// <summary>Intact settlement pieces whose centre lies within <paramref name="radius"/> of
    /// <paramref name="centre"/>, with a rough reach for each (#128).</summary>
    public void PiecesWithin(Vector3 centre, float radius, List<(long key, Vector3 at, float reach)> into)
    {
        var runtime = WorldRuntime.Current;
        if (runtime == null) return;
        var civil = runtime.Field.Civil;
        var reach2 = radius * radius;
        foreach (var building in civil.BuildingIdsNear(centre.X, centre.Z))
        {
            var b = civil.Buildings[building];
            if (!b.Covers(centre.X, centre.Z, radius + 0.5f)) continue;
            for (int i = 0; i < b.Pieces.Length; i++)
            {
                var placement = b.Pieces[i];
                var key = Key(building, i);
                if (_down.Contains(key) || !ItemDatabase.Has(placement.Piece)) continue;
                var size = ItemDatabase.Get(placement.Piece).WorldSize;
                var height = size.Y * placement.ScaleY;
                var at = new Vector3(placement.X, placement.Y + height * 0.5f, placement.Z);
                if (at.DistanceSquaredTo(centre) > reach2) continue;
                // The reach is half the larger of the scaled width and the unscaled depth.
                into.Add((key, at, Mathf.Max(size.X * placement.ScaleX, size.Z) * 0.5f));
            }
        }
    }

    // ── mob handles ──────────────────────────────────────────────────────

    /// <summary>Only pieces that stand in a mob's way are struck when it meets a wall (#128).</summary>
    static bool Blocks(BuildKind kind) => kind switch
    {
        BuildKind.Post or BuildKind.Beam or BuildKind.Lintel or
        BuildKind.Arc or BuildKind.Ramp or BuildKind.WideWindow => true,
        _ => false,
    };

    /// <summary>
    /// One is added so that building 0, piece 0 gives -1, and no piece ever gives 0, which means
    /// "none". For example, building 2, piece 5 gives -(2 × 4096 + 5 + 1) = -8198.
    /// </summary>
    internal static int MobHandle(long key) => -(BuildingOf(key) * MobHandleStride + PieceOf(key) + 1);

    internal static bool FromMobHandle(int handle, out long key)
    {
        key = 0;
        if (handle >= 0) return false;
        var raw = -handle - 1;
        // This undoes MobHandle. For example, -8198 gives raw 8197, which is building 2, piece 5.
        key = Key(raw / MobHandleStride, raw % MobHandleStride);
        return true;
    }

    // ── replication out ──────────────────────────────────────────────────

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void PiecesDown(long[] keys)
    {
        // Any peer may call this, so only the host's calls (peer 1) are accepted.
        if (!FromHost()) return;
        foreach (var key in keys) _down.Add(key);
        ApplyDown(keys);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void PiecesUp(long[] keys)
    {
        if (!FromHost()) return;
        foreach (var key in keys) _down.Remove(key);
        ApplyUp(keys);
    }

    /// <summary>What the host knows that a newcomer does not. Idempotent, so receiving it twice is
    /// harmless.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void DownReplay(long[] keys)
    {
        if (!FromHost()) return;
        foreach (var key in keys)
        {
            // Only pieces new to this peer are announced, with no debris or sound. A newcomer sees
            // them already down, not breaking.
            if (!_down.Add(key)) continue;
            PieceChanged?.Invoke(key, false);
        }
    }

    static void ApplyDown(long[] keys)
    {
        var heard = 0;
        foreach (var key in keys)
        {
            // Listeners are told even about keys that no longer name a known piece.
            PieceChanged?.Invoke(key, false);
            if (!TryPiece(key, out _, out var piece, out var item)) continue;
            var p = new Vector3(piece.X, piece.Y, piece.Z);
            var yaw = Mathf.Atan2(piece.ForwardX, piece.ForwardZ);
            // Debris for what came down (#128).
            CollapseDebris.Spawn(item, p, yaw, MaxHealthOf(item));
            DebrisFX.BreakItem(item, p, yaw);
            // A whole wall coming down at once would otherwise be dozens of cues stacked, so only
            // the first few are heard.
            if (heard++ < 4) Sfx.Play(SfxCue.PieceBreak, p + Vector3.Up);
        }
    }

    static void ApplyUp(long[] keys)
    {
        foreach (var key in keys) PieceChanged?.Invoke(key, true);
    }

    bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    // ── frames ───────────────────────────────────────────────────────────

    /// <summary>
    /// What a settlement building knows about its own structure, derived from its
    /// <see cref="SettlementBuilding"/> — neither persisted nor replicated, since every peer derives
    /// the same. #128.
    /// </summary>
    private sealed class Frame
    {
        public required SettlementBuilding Building;
        public required StructureBox[] Boxes;
        public required bool[] Solid;
        public required bool[] Passive;
        public required bool[] Anchored;
        public float[] Support;
    }

    readonly Dictionary<int, Frame> _frames = new();

    /// <summary>The building's frame, built once and cached (#128).</summary>
    private Frame FrameOf(int building)
    {
        // Frames are kept for good. Only their Support is cleared when the down set changes.
        if (_frames.TryGetValue(building, out var cached)) return cached;
        var runtime = WorldRuntime.Current;
        // Returns null for an index outside the current buildings, and callers skip those.
        if (runtime == null || building < 0 || building >= runtime.Field.Civil.Buildings.Count) return null;

        var frame = BuildFrame(runtime.Field.Civil.Buildings[building], GroundAt);
        _frames[building] = frame;
        return frame;
    }

    /// <summary>Pure and per-building — the editor holds a building with no session or generator
    /// behind it.</summary>
    private static Frame BuildFrame(SettlementBuilding building, Func<float, float, float> groundAt)
    {
        var count = building.Pieces.Length;
        var frame = new Frame
        {
            Building = building,
            Boxes = new StructureBox[count],
            Solid = new bool[count],
            Passive = new bool[count],
            Anchored = new bool[count],
        };
        for (int i = 0; i < count; i++)
        {
            var piece = building.Pieces[i];
            // A piece whose item is unknown stays non-solid with an empty box, so it neither
            // supports anything nor falls.
            if (!ItemDatabase.Has(piece.Piece)) continue;
            var item = ItemDatabase.Get(piece.Piece);
            frame.Boxes[i] = BoxOf(piece, item);
            frame.Solid[i] = true;
            frame.Passive[i] = BuildKinds.Of(item) is BuildKind.Stairs or BuildKind.Steps;
        }
        // The solve runs once with every piece counted as standing, and that result decides
        // anchoring.
        var ground = Supports(frame, _ => true, groundAt);
        // A piece the solver gives no support even with every piece standing is marked anchored.
        // It is then exempt from falling and always comes back on rebuild, so an authored building
        // never starts out collapsing on its first hit.
        for (int i = 0; i < count; i++) frame.Anchored[i] = frame.Solid[i] && ground[i] <= 0.001f;
        return frame;
    }

    /// <summary>Who holds up whom for the pieces <paramref name="standing"/> accepts as standing, as
    /// one <see cref="StructureSolver"/> solve per building — passive pieces (stairs) only once what
    /// stands is known. #128: factored out so the resting frame and the editor's what-if picture are
    /// the same function instead of two copies of it.</summary>
    private static float[] Supports(Frame frame, Func<int, bool> standing, Func<float, float, float> groundAt)
    {
        var count = frame.Boxes.Length;
        var live = new List<StructureBox>(count);
        var who = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            // Passive pieces are left out of the main solve, so stairs never hold anything else
            // up.
            if (!frame.Solid[i] || frame.Passive[i] || !standing(i)) continue;
            live.Add(frame.Boxes[i]);
            who.Add(i);
        }
        var support = StructureSolver.Solve(live, groundAt);
        var all = new float[count];
        for (int i = 0; i < who.Count; i++) all[who[i]] = support[i];

        for (int i = 0; i < count; i++)
        {
            if (!frame.Solid[i] || !frame.Passive[i] || !standing(i)) continue;
            // A passive piece is rated only against the non-passive pieces that stand.
            all[i] = StructureSolver.SupportFor(frame.Boxes[i], live, support, groundAt);
        }
        return all;
    }
}
