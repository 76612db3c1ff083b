using System.Collections.Generic;
using Godot;
using Zalteno.Core.Net;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.World.Furniture
{
        /// <summary>The furniture inside settlement buildings.
///
/// <para>
/// Storeys are furnished only while someone is inside them or standing at one of
/// their open doors, a few per frame. Compartments open and close, spill their loot
/// the first time they are opened and restock after a while; whole pieces can be
/// broken; chairs can be sat on and beds slept in, and once everyone is asleep the
/// clock runs fast until morning.
///
/// </para>
/// <para>
/// The host decides all of it and tells the clients, and a client's request changes
/// nothing until the host says so. The host saves what is open, looted and broken
/// for the world being played.
///
/// </para>
/// </summary>
    public sealed partial class FurnitureField : Godot.Node
    {
        /// <summary>The slot a packed key carries when it addresses the whole piece rather than
/// one of its compartments.</summary>
private const int WholeSlot = 15;

    /// <summary>A shot can ask for at most this much damage in one request. A fixed bound
    /// rather than the heaviest weapon's figure, so the host's rules about breaking things
    /// do not move when a gun's tuning does.</summary>
    private const float MaxDamagePerRequest = 2000f;

    /// <summary>The share of a mob's strike that the piece it hits takes.</summary>
    public const float MobShare = 0.25f;

    /// <summary>One building's pieces occupy this stride of the handle range just above
    /// <c>int.MinValue</c>; a piece with a higher index gets no handle.</summary>
    private const int MobHandleStride = 64;

    /// <summary>Every furniture handle lies below this.</summary>
    private const int MobHandleCeiling = -(1 << 30);

    /// <summary>Every furnished thing's <c>Name</c> starts with this, and ends with its
    /// piece index, so the right one can be found (and discarded) without the rest being
    /// involved at all.</summary>
    public const string NodeName = "Furniture";

    /// <summary>How close to an open door a player has to be before the ground floor behind
    /// it is furnished.</summary>
    private const float DoorStreamIn = 3.5f;

    /// <summary>Hysteresis: a door under someone's feet goes away once they are this far off it.</summary>
    private const float DoorStreamOut = 5.5f;

    /// <summary>The target has to move this far before the furnished storeys are rechecked.</summary>
    private const float RestreamDistance = 1f;

    /// <summary>How many storeys may be furnished in one frame.</summary>
    private const int BuildsPerFrame = 4;

    /// <summary>The height of a storey. A piece belongs to the storey its height above the
    /// building's floor rounds to.</summary>
    private const float StoreyRise = 2.7f;

    /// <summary>The distance within which a peer can act on a piece.</summary>
    public const float Reach = 3.2f;

    /// <summary>How many in-game days a looted compartment stays empty and a broken piece
    /// stays broken.</summary>
    public const double RestockDays = 10.0;

    /// <summary>The civil network these plans were computed for: a new seed is a new network.</summary>
    private SettlementNetwork _indexedFor;

    /// <summary>The save for the world being played, or null on a client.</summary>
    private FurnitureStore _store;

    /// <summary>The hours during which a bed can be slept in: from the evening until early morning.</summary>
    public const float SleepFromHour = 18f;
        public const float SleepUntilHour = 5f;

    /// <summary>Earliest and latest hour of the morning at which the night ends and
    /// everyone gets up.</summary>
    public const double WakeEarliestHour = 5.0;
        public const double WakeLatestHour = 7.0;

    /// <summary>The clock's speed while everyone is asleep.</summary>
    public const double SleepTimeScale = 50.0;

    /// <summary>Whether this host has sped the clock up for the night.</summary>
    private bool _racing;

    /// <summary>
    /// Piece key to the in-game second it broke. Expired entries stay, and IsBroken checks their
    /// age.
    /// </summary>
    private readonly Dictionary<long, double> _broken = new();
    /// <summary>
    /// Accumulated damage by piece key. Only the host fills this.
    /// </summary>
    private readonly Dictionary<long, float> _wounds = new();
    private readonly Dictionary<long, long> _sitters = new();
    /// <summary>
    /// Compartment ids that are open, as saved and replayed.
    /// </summary>
    private readonly HashSet<long> _open = new();
    /// <summary>
    /// Compartment id to the in-game second it was emptied.
    /// </summary>
    private readonly Dictionary<long, double> _looted = new();
    /// <summary>
    /// Slice key to the storey's node and the compartment ids it registered.
    /// </summary>
    private readonly Dictionary<long, (Godot.Node3D Node, List<long> Compartments)> _standing = new();
    private readonly Dictionary<long, FurnitureCompartment> _compartments = new();
    /// <summary>
    /// Storeys waiting to be furnished. _queued mirrors it to keep duplicates out.
    /// </summary>
    private readonly Queue<(SettlementBuilding building, int level)> _pending = new();
    private readonly HashSet<long> _queued = new();
    private readonly Godot.RandomNumberGenerator _lootRng = new();
    private readonly Dictionary<int, SettlementBuilding> _byId = new();
    private readonly Dictionary<int, List<Zalteno.Core.World.Gen.Civil.FurniturePlacement>> _plans = new();
    private readonly Dictionary<int, List<(long id, Godot.Vector3 at, int pieceIndex)>> _doorsOfBuilding = new();
    /// <summary>
    /// Starts infinitely far away so the first frame always restreams. The door and town-piece
    /// handlers reset it to the same value to force the next frame to restream.
    /// </summary>
    private Godot.Vector3 _lastStreamAt = new(float.MaxValue, 0f, float.MaxValue);
    private readonly Dictionary<long, long> _sleepers = new();
    /// <summary>
    /// -1 means no night has been started.
    /// </summary>
    private double _wakeAt = -1.0;
    private readonly Godot.RandomNumberGenerator _sleepRng = new();

    /// <summary>The one settlement rule: A compartment's one global stream key, the same pack the save and the wire use.</summary>
public static long PieceKey(int buildingId, int index)
        => Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Pack(buildingId, index, WholeSlot);

    /// <summary>A compartment's whole-piece key, given the key one of its parts asks over.
/// This is the inverse of <see cref="PieceKey"/>.</summary>
public static long PieceKeyOf(long id) => id | WholeSlot;

    /// <summary>How much punishment a piece takes before it comes apart. The shelf kinds
    /// are sturdier than a stool.</summary>
    public static float MaxHealthOf(Zalteno.Core.World.Gen.Civil.FurnitureKind kind) => kind switch
    {
        Zalteno.Core.World.Gen.Civil.FurnitureKind.Chair => 25f,
        Zalteno.Core.World.Gen.Civil.FurnitureKind.Nightstand => 35f,
        Zalteno.Core.World.Gen.Civil.FurnitureKind.Table or Zalteno.Core.World.Gen.Civil.FurnitureKind.Cupboard => 50f,
        Zalteno.Core.World.Gen.Civil.FurnitureKind.Bookshelf or Zalteno.Core.World.Gen.Civil.FurnitureKind.Dresser or Zalteno.Core.World.Gen.Civil.FurnitureKind.Counter => 60f,
        _ => 80f,
    };

    /// <summary>Whether a broken listing is still down. Broken for a while, then it comes back
        /// mended; the host's entry is consulted lazily rather than watched for.</summary>
public bool IsBroken(long pieceKey)
        => _broken.TryGetValue(pieceKey, out var at) && Now() - at < RestockSeconds;

    /// <summary>Turns a body or a compartment's collider into its stream key, without
    /// looking the piece up.</summary>
public static bool TryKeyOf(GodotObject collider, out long key)
    {
        if (collider is FurnitureBody body) { key = body.PieceKey; return true; }
        // A compartment collider reports the whole piece it belongs to. This relies on the slot
        // sitting in the low four bits of the packed key, since ORing with 15 maps every slot to
        // the whole-piece slot.
        if (collider is FurnitureCompartment part) { key = PieceKeyOf(part.CompartmentId); return true; }
        key = 0L;
        return false;
    }

    /// <summary>Resolves a piece from a stream key: the building, and the piece at its index
    /// in the building's plan.</summary>
public bool TryResolvePiece(long key, out SettlementBuilding building, out Zalteno.Core.World.Gen.Civil.FurniturePlacement piece)
    {
        building = null;
        piece = default;
        var world = WorldRuntime.Current;
        if (world == null) return false;
        var (buildingId, index, slot) = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Unpack(key);
        // Only whole-piece keys resolve here. A compartment, chair or bed key (slot 0 and up) must
        // go through PieceKeyOf first.
        if (slot != WholeSlot) return false;
        var found = BuildingOf(world.Field.Civil, buildingId);
        if (found == null) return false;
        var pieces = PlanOf(found);
        if (index >= pieces.Count) return false;
        building = found;
        piece = pieces[index];
        return true;
    }

    /// <summary>How much punishment a piece has left: 0 once it is broken or cannot be found.</summary>
public float HealthOf(long key)
    => TryResolvePiece(key, out var building, out var piece) && !IsBroken(key)
         ? MaxHealthOf(piece.Kind) - _wounds.GetValueOrDefault(key)
         : 0f;

    /// <summary>Every standing piece near a point, as (stream key, centre, standing
/// radius), one entry per piece. Broken pieces contribute nothing.</summary>
public void PiecesWithin(Godot.Vector3 centre, float radius, System.Collections.Generic.List<(long key, Godot.Vector3 position, float radius)> into)
    {
        var world = WorldRuntime.Current;
        if (world == null) return;
        var civil = world.Field.Civil;
        var reach = radius * radius;
        foreach (var id in civil.BuildingIdsNear((float)centre.X, (float)centre.Z))
        {
            var building = BuildingOf(civil, id);
            if (building == null || !building.Covers((float)centre.X, (float)centre.Z, radius + 0.5f)) continue;
            foreach (var piece in PlanOf(building))
            {
                var key = PieceKey(building.Id, piece.Index);
                var (width, height, depth) = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.SizeOf(piece.Kind);
                var position = new Godot.Vector3(piece.X, piece.Y + height * 0.5f, piece.Z);
                if (position.DistanceSquaredTo(centre) > reach || IsBroken(key)) continue;
                into.Add((key, position, Godot.Mathf.Max(width, depth) * 0.5f));
            }
        }
    }

    /// <summary>The nearest standing piece a mob can reach, as a handle into the range just
/// above <c>int.MinValue</c>: 64 handles per building. 0 when nothing is in reach.</summary>
public int MobHandleNear(Godot.Vector3 position, float radius)
    {
        var world = WorldRuntime.Current;
        if (world == null) return 0;
        var civil = world.Field.Civil;
        // 0 is never a furniture handle, because every handle is below -(2^30), so 0 can stand for
        // "nothing in reach".
        var found = 0;
        var reach = radius * radius;
        foreach (var id in civil.BuildingIdsNear((float)position.X, (float)position.Z))
        {
            var building = BuildingOf(civil, id);
            if (building == null || !building.Covers((float)position.X, (float)position.Z, radius + 0.5f)) continue;
            foreach (var piece in PlanOf(building))
            {
                var (width, height, depth) = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.SizeOf(piece.Kind);
                // Indexes 64 and up would run into the next building's handles, so those pieces
                // are skipped.
                if (piece.Index >= MobHandleStride) continue;
                // Vertical band: from 1 below the piece's base to 0.5 above its top.
                if (position.Y < piece.Y - 1f || position.Y > piece.Y + height + 0.5f) continue;
                // Distance to the box in the piece's own face-forward frame, so a corner of a
                // rotated piece is as far as it is rather than as far as its bounding circle.
                var dx = (float)(position.X - piece.X);
                var dz = (float)(position.Z - piece.Z);
                // Rotates the offset into the piece's frame: relativeX runs across its face and
                // relativeZ along its forward.
                var relativeX = dx * piece.ForwardZ - dz * piece.ForwardX;
                var relativeZ = dx * piece.ForwardX + dz * piece.ForwardZ;
                var gapX = Godot.Mathf.Max(0f, Godot.Mathf.Abs(relativeX) - width * 0.5f);
                var gapZ = Godot.Mathf.Max(0f, Godot.Mathf.Abs(relativeZ) - depth * 0.5f);
                // A squared gap from the box's edge. It is 0 anywhere inside the footprint, so
                // standing inside always counts.
                var distance = gapX * gapX + gapZ * gapZ;
                if (distance >= reach || IsBroken(PieceKey(building.Id, piece.Index))) continue;
                // The reach shrinks to the best gap so far, so the loop ends holding the nearest
                // piece.
                reach = distance;
                found = MobHandle(building.Id, piece.Index);
            }
        }
        return found;
    }

    /// <summary>The mob-range handle for a building's piece.</summary>
internal static int MobHandle(int buildingId, int index)
        => int.MinValue + buildingId * MobHandleStride + index;

    /// <summary>A mob-range handle resolved back to its stream key, or false outside the range.
/// </summary>
public static bool FromMobHandle(int handle, out long key)
    {
        key = 0L;
        // Only the range below -(2^30) belongs to furniture. Any handle at or above it is rejected
        // and the key is left at 0.
        if (handle >= MobHandleCeiling) return false;
        // For any handle below the ceiling this lands in [0, 2^30), so it cannot overflow.
        // Example: int.MinValue + 133 gives 133, which is building 2, index 5.
        var remainder = handle - int.MinValue;
        key = PieceKey(remainder / MobHandleStride, remainder % MobHandleStride);
        return true;
    }

    /// <summary>Hurts a piece a mob struck, on the host.</summary>
public void ServerMobStrike(int handle, float damage)
    {
        if (!FromMobHandle(handle, out var key)) return;
        // No attacker peer is passed, so a mob's strike skips the claim check and lands at a
        // quarter strength.
        ServerDamage(key, damage * MobShare);
    }

    /// <summary>Hurts a listing: applied here on the authority, taken to it from a client.
    /// Damage never travels any other way.</summary>
public void RequestDamage(long key, float damage)
    {
        // The host's own hits go in as peer 1, so its claims are checked like anyone else's.
        if (IsAuthority) ServerDamage(key, damage, 1L);
        else RpcId(1, MethodName.SubmitDamage, key, damage);
    }

    /// <summary>A client's damage, on the host: it has to be finite, and a finite but
    /// impossibly large figure still clamps.</summary>
[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDamage(long key, float damage)
    {
        // NaN and infinities are dropped, and anything over 2000 clamps to 2000. A negative or
        // zero figure passes through and is then refused by ServerDamage.
        if (IsAuthority && float.IsFinite(damage)) ServerDamage(key, System.Math.Min(damage, MaxDamagePerRequest), Multiplayer.GetRemoteSenderId());
    }

    /// <summary>Damages a listing on the host: accumulates, and past
/// <see cref="MaxHealthOf"/> the piece comes apart and every compartment on it that is
/// not yet emptied spills its loot.</summary>
public bool ServerDamage(long key, float damage, long attackerPeer = 0L)
    {
        if (!IsAuthority || damage <= 0f || IsBroken(key) || !TryResolvePiece(key, out var building, out var piece)) return false;
        // A break is the same decision an open is, so it asks the same claim.
        if (attackerPeer > 0L)
        {
            var claims = Zalteno.Core.World.Claims.ClaimField.Current;
            if (claims != null && !claims.CanAct(new Godot.Vector3(piece.X, piece.Y, piece.Z), attackerPeer, out _, true)) return false;
        }
        // Damage accumulates across hits. Example: a chair (25) takes 10 and then 10 and stands at
        // 20 wounds; a third hit of 10 reaches 30 and breaks it.
        var total = _wounds.GetValueOrDefault(key) + damage;
        if (total < MaxHealthOf(piece.Kind))
        {
            _wounds[key] = total;
            return false;
        }
        // Wounds are cleared on breaking, so a mended piece comes back at full health.
        _wounds.Remove(key);
        // One timestamp serves the break and every spill, so the piece and its compartments
        // restock together.
        var at = Now();
        _broken[key] = at;
        // Every compartment not yet emptied spills, exactly as opening it would have.
        var parts = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.CompartmentsOf(piece.Kind);
        for (var slot = 0; slot < parts.Length; slot++)
        {
            var part = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Pack(building.Id, piece.Index, slot);
            // A compartment already emptied does not spill a second time.
            if (IsEmptied(part)) continue;
            _looted[part] = at;
            // Clients hear that each compartment was emptied before they hear of the break.
            Rpc(MethodName.Emptied, part, at);
            SpillLoot(piece, parts[slot]);
        }
        // A smashed bed's sleepers are no longer asleep: the piece is gone, and the host
        // wakes them rather than leaving the body parented to furniture that is not there.
        if (piece.Kind == Zalteno.Core.World.Gen.Civil.FurnitureKind.Bed)
        {
            var bedId = FurnitureBed.IdOf(building.Id, piece);
            // Iterates a copy, because ServerWake removes entries from the sleepers while the loop
            // runs.
            foreach (var (peerId, _) in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, long>>(_sleepers))
                if (_sleepers.GetValueOrDefault(peerId) == bedId) ServerWake(peerId);
        }
        // Anything bigger than a chair or a nightstand leaves a log of the wood it was made of.
        if (piece.Kind != Zalteno.Core.World.Gen.Civil.FurnitureKind.Chair && piece.Kind != Zalteno.Core.World.Gen.Civil.FurnitureKind.Nightstand)
            Session.Drops.ServerSpawn(new Zalteno.Core.Items.ItemStack("wood_log", 1, 1f, -1, Zalteno.Core.Items.FireMode.Single), new Godot.Vector3(piece.X, piece.Y + 0.4f, piece.Z), Godot.Vector3.Up * 0.5f, Godot.Vector3.Zero);
        GD.Print($"[furniture] {piece.Kind} {building.Id}/{piece.Index} smashed");
        // The Rpc does not run on the sender, so the host tells the clients first and then applies
        // the break itself.
        Rpc(MethodName.Smashed, key, at);
        ApplyBroken(key, at);
        // The fire field is told the piece is gone.
        Zalteno.Core.World.Fx.FireField.Current?.ServerTargetGone(Zalteno.Core.World.Fx.FireTargetKind.Furniture, key);
        return true;
    }

    /// <summary>Breaks a standing listing: records the break, closes its compartments,
/// takes the piece out of its furnished storey and, unless <paramref name="immediate"/>,
/// spawns a debris burst and the splintering sfx. A break whose piece cannot be resolved
/// still records.</summary>
private void ApplyBroken(long key, double at, bool immediate = false)
    {
        // The break is recorded before resolving, so a break replayed or loaded for a piece that
        // cannot be resolved yet still counts.
        _broken[key] = at;
        if (!TryResolvePiece(key, out var building, out var piece)) return;

        var compartments = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.CompartmentsOf(piece.Kind);
        for (var slot = 0; slot < compartments.Length; slot++)
            _open.Remove(Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Pack(building.Id, piece.Index, slot));
        // A furnished storey forgets the piece's compartments and drops its node.
        if (_standing.TryGetValue(SliceKey(building.Id, LevelOf(building, piece.Y)), out var slice))
        {
            for (var slot = 0; slot < compartments.Length; slot++)
            {
                var compartmentSlot = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Pack(building.Id, piece.Index, slot);
                _compartments.Remove(compartmentSlot);
                slice.Compartments.Remove(compartmentSlot);
            }
            // Relies on FurnitureArt naming each piece NodeName plus its index.
            slice.Node.GetNodeOrNull($"Furniture{piece.Index}")?.QueueFree();
        }
        // Immediate breaks come from replay, so old breaks make no debris or sound.
        if (immediate) return;

        var (w, h, d) = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.SizeOf(piece.Kind);
        var at3 = new Godot.Vector3(piece.X, piece.Y + h * 0.5f, piece.Z);
        Zalteno.Core.World.Fx.DebrisFX.Spawn(Zalteno.Core.World.Fx.DebrisFX.Material.Wood, at3, Godot.Vector3.Up, 1.5f, 1f,
            new Godot.Vector3(w, h, d) * 0.5f, 1.5f);
        Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.PieceBreak, at3, 0f);
    }

    /// <summary>A broken piece from the host.</summary>
[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Smashed(long key, double at)
    {
        // Every receiving Rpc here is AnyPeer, so this sender check is the only gate against a
        // client faking host messages.
        if (FromHost()) ApplyBroken(key, at);
    }

    // ----- Sitting -----

    /// <summary>Who is on which chair: peer to chair id, as the host last said.</summary>
public IReadOnlyDictionary<long, long> Sitters => _sitters;

    /// <summary>Whether another body already holds a chair. <paramref name="exceptPeer"/> lets a retry of
/// the same claim pass its own earlier check.</summary>
public bool IsChairTaken(long chairId, long exceptPeer = 0L)
    {
        foreach (var (peer, seat) in _sitters)
            if (seat == chairId && peer != exceptPeer) return true;
        return false;
    }

    /// <summary>Resolves a chair from its id, which is false for anything that is not a chair.</summary>
public bool TryResolveChair(long chairId, out Zalteno.Core.World.Gen.Civil.FurniturePlacement piece)
    {
        piece = default;
        var world = WorldRuntime.Current;
        if (world == null) return false;
        var (buildingId, index, slot) = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Unpack(chairId);
        // Chairs are addressed by their slot-0 key, not the whole-piece key, which is why the
        // broken check elsewhere converts with PieceKeyOf.
        if (slot != 0) return false;
        var building = BuildingOf(world.Field.Civil, buildingId);
        if (building == null) return false;
        var pieces = PlanOf(building);
        if (index >= pieces.Count || pieces[index].Kind != Zalteno.Core.World.Gen.Civil.FurnitureKind.Chair) return false;
        piece = pieces[index];
        return true;
    }

    /// <summary>Asks to sit on a chair.</summary>
public void RequestSitChair(long chairId)
    {
        if (IsAuthority) ServerSitChair(Multiplayer.GetUniqueId(), chairId);
        else RpcId(1, MethodName.SubmitSitChair, chairId);
    }

    /// <summary>Asks to get up from one.</summary>
public void RequestLeaveChair()
    {
        if (IsAuthority) ServerLeaveChair(Multiplayer.GetUniqueId());
        else RpcId(1, MethodName.SubmitLeaveChair);
    }

    /// <summary>Authority only. Grants a chair to someone close enough, standing somewhere that is not already
    /// seated or in a bed, while it is free; everyone else is told.</summary>
public bool ServerSitChair(long peerId, long chairId)
    {
        // Sitting and sleeping exclude each other.
        if (!IsAuthority || _sitters.ContainsKey(peerId) || _sleepers.ContainsKey(peerId)) return false;
        if (!TryResolveChair(chairId, out var piece)) return false;
        if (IsChairTaken(chairId, peerId) || IsBroken(PieceKeyOf(chairId))) return false;
        if (!Session.Bodies.TryGetValue(peerId, out var body) || body is not Zalteno.Core.Actor.Player.PlayerController player) return false;
        if (player.IsDead || player.IsSeated || player.IsSleeping) return false;
        var at = new Godot.Vector3(piece.X, piece.Y, piece.Z);
        // Reach plus 1 of slack, compared squared: 4.2² = 17.64.
        if (player.GlobalPosition.DistanceSquaredTo(at) > (Reach + 1f) * (Reach + 1f)) return false;
        SetSitting(peerId, chairId, true);
        Rpc(MethodName.SatOnChair, peerId, chairId, true);
        return true;
    }

    /// <summary>Authority only. Gets someone up off a chair.</summary>
public void ServerLeaveChair(long peerId)
    {
        if (!IsAuthority || !_sitters.TryGetValue(peerId, out var chairId)) return;
        SetSitting(peerId, chairId, false);
        Rpc(MethodName.SatOnChair, peerId, chairId, false);
    }

    /// <summary>Gets anyone off a chair who can no longer keep it: gone, killed, or their chair broken.</summary>
    private void StepChairAuthority()
    {
        if (_sitters.Count == 0) return;
        List<long> release = null;
        foreach (var (peerId, chairId) in _sitters)
        {
            // A sitter is kept only while their body exists, is a living player and the chair is
            // not broken.
            if (Session.Bodies.TryGetValue(peerId, out var body) && body is Zalteno.Core.Actor.Player.PlayerController player && !player.IsDead && !IsBroken(PieceKeyOf(chairId))) continue;
            (release ??= new List<long>()).Add(peerId);
        }
        // Released after the loop, because ServerLeaveChair changes _sitters.
        if (release != null) foreach (var peerId in release) ServerLeaveChair(peerId);
    }

    /// <summary>Records one body sitting, or not, then makes sure the body visibly reflects it.</summary>
    private void SetSitting(long peerId, long chairId, bool sitting)
    {
        if (sitting) _sitters[peerId] = chairId;
        else _sitters.Remove(peerId);
        ReconcileChair(peerId);
    }

    /// <summary>Re-applies every live body's pose from the record each frame, the way
    /// <see cref="StepSleepBodies"/> does for a sleeper.</summary>
    private void StepChairBodies()
    {
        foreach (var peerId in Session.Bodies.Keys) ReconcileChair(peerId);
    }

    /// <summary>Seats or stands one body so its pose and place agree with the record. It has to
    /// be able to be re-applied from outside rather than only set once.</summary>
    private void ReconcileChair(long peerId)
    {
        if (!Session.Bodies.TryGetValue(peerId, out var node) || node is not Zalteno.Core.Actor.Player.PlayerController player || !GodotObject.IsInstanceValid(player)) return;
        var shouldSit = _sitters.TryGetValue(peerId, out var chairId);
        // The ChairId check keeps a body already on its chair from being re-seated every frame.
        if (shouldSit && player.ChairId != chairId && !player.IsDead && TryResolveChair(chairId, out var piece))
        {
            player.EnterChair(chairId, FurnitureChair.SitPose(piece));
        }
        else if (!shouldSit && player.IsOnChair)
        {
            // Stands up beside the chair if it still resolves, otherwise 0.3 above where the body
            // is.
            var stand = TryResolveChair(player.ChairId, out var seat)
                ? FurnitureChair.StandAt(seat, player.GetWorld3D()?.DirectSpaceState, player.GetRid())
                : player.GlobalPosition + Godot.Vector3.Up * 0.3f;
            player.LeaveChair(stand);
        }
    }

    /// <summary>Host only: tells a late joiner who is sitting where.</summary>
    private void SendSittersTo(long peerId)
    {
        if (!IsAuthority || _sitters.Count == 0) return;
        var peers = new long[_sitters.Count];
        var chairs = new long[_sitters.Count];
        var n = 0;
        foreach (var (peer, chair) in _sitters)
        {
            peers[n] = peer;
            chairs[n++] = chair;
        }
        RpcId(peerId, MethodName.ReplaySitters, peers, chairs);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitSitChair(long chairId)
    {
        if (IsAuthority) ServerSitChair(Multiplayer.GetRemoteSenderId(), chairId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitLeaveChair()
    {
        if (IsAuthority) ServerLeaveChair(Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SatOnChair(long peerId, long chairId, bool sitting)
    {
        if (FromHost()) SetSitting(peerId, chairId, sitting);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReplaySitters(long[] peers, long[] chairs)
    {
        if (!FromHost()) return;
        // Pairs only as far as the shorter array reaches.
        for (var i = 0; i < peers.Length && i < chairs.Length; i++) SetSitting(peers[i], chairs[i], true);
    }

    // ----- Streaming and compartments -----

    public static FurnitureField Current { get; private set; }

    /// <summary>The session this runs in: its bodies, its drops and whether this peer is the host.</summary>
    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    /// <summary>What the furnished storeys are streamed around.</summary>
    public Godot.Node3D Target { get; set; }

    /// <summary>A compartment swung: its id, whether it is now open, and whether to skip the animation.</summary>
    public event System.Action<long, bool, bool> Changed;

    /// <summary>How many storeys are furnished right now.</summary>
    public int StandingCount => _standing.Count;

    /// <summary>One storey of one building.</summary>
    private static long SliceKey(int buildingId, int level) => (long)buildingId << 8 | (uint)(level & 0xFF);

    /// <summary>The storey a height above the building's floor belongs to.</summary>
    private static int LevelOf(SettlementBuilding building, float y)
        => (int)Godot.Mathf.Round((y - building.FloorY) / StoreyRise);

    /// <summary>Every compartment of every furnished storey, by id.</summary>
    public IReadOnlyDictionary<long, FurnitureCompartment> Compartments => _compartments;

    public bool IsOpen(long id) => _open.Contains(id);

    /// <summary>In-game seconds, the clock every loot and break time is kept on.</summary>
    private static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0.0;

    /// <summary>
    /// 10 days × 86400 = 864000 in-game seconds.
    /// </summary>
    private static double RestockSeconds => RestockDays * DaySeconds;

    /// <summary>Whether a compartment was looted recently enough that it is still empty.</summary>
    public bool IsEmptied(long id)
        => _looted.TryGetValue(id, out var at) && Now() - at < RestockSeconds;

    public override void _Ready()
    {
        Current = this;
        // Host and clients swing compartments through this same handler.
        Changed += OnChanged;
        TownDamageField.PieceChanged += OnTownPieceChanged;
        BuildField.SettlementDoorChanged += OnSettlementDoorChanged;
    }

    public override void _ExitTree()
    {
        // Saving and restoring the clock on exit keeps a 50× scale from outliving the node.
        Save();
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
        // A window close saves too.
        if (what == NotificationWMCloseRequest) Save();
    }

    /// <summary>A building by id, reindexing (and dropping every cached plan) when the civil
    /// network has changed.</summary>
    private SettlementBuilding BuildingOf(SettlementNetwork civil, int id)
    {
        // A reference comparison: a new network instance drops every cached building and plan.
        if (_indexedFor != civil)
        {
            _byId.Clear();
            _plans.Clear();
            foreach (var building in civil.Buildings) _byId[building.Id] = building;
            _indexedFor = civil;
        }
        return _byId.GetValueOrDefault(id);
    }

    /// <summary>A building's furniture plan, computed once.</summary>
    private List<Zalteno.Core.World.Gen.Civil.FurniturePlacement> PlanOf(SettlementBuilding building)
    {
        if (!_plans.TryGetValue(building.Id, out var plan))
        {
            plan = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Furnish(building);
            _plans[building.Id] = plan;
        }
        return plan;
    }

    /// <summary>Resolves a compartment id to its piece and its compartment.</summary>
    public bool TryResolve(long id, out Zalteno.Core.World.Gen.Civil.FurniturePlacement piece, out Zalteno.Core.World.Gen.Civil.Compartment part)
    {
        piece = default;
        part = default;
        var world = WorldRuntime.Current;
        if (world == null) return false;
        var (buildingId, index, slot) = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Unpack(id);
        var building = BuildingOf(world.Field.Civil, buildingId);
        if (building == null) return false;
        var pieces = PlanOf(building);
        if (index >= pieces.Count) return false;
        var parts = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.CompartmentsOf(pieces[index].Kind);
        if (slot >= parts.Length) return false;
        piece = pieces[index];
        part = parts[slot];
        return true;
    }

    public override void _Process(double delta)
    {
        if (_pending.Count > 0)
        {
            // Asks for up to 1500 µs from the shared stream budget and does nothing this frame if
            // none is left.
            var allowance = StreamBudget.Allowance(1500L);
            if (allowance > 0L)
            {
                var started = Godot.Time.GetTicksUsec();
                for (var built = 0; built < BuildsPerFrame && _pending.Count > 0; built++)
                {
                    var (building, level) = _pending.Dequeue();
                    // Removing the slice from _queued lets it be queued again later. Furnish also
                    // returns early if the storey already stands.
                    if (_queued.Remove(SliceKey(building.Id, level))) Furnish(building, level);
                    // The time is checked after each build, so at least one storey is built
                    // whenever the budget allows any.
                    if (Godot.Time.GetTicksUsec() - started >= (ulong)allowance) break;
                }
                StreamBudget.Spend(Godot.Time.GetTicksUsec() - started);
            }
        }
        // Only the host decides who sits and sleeps. Every peer re-poses the bodies.
        if (IsAuthority)
        {
            StepSleepAuthority();
            StepChairAuthority();
        }
        StepSleepBodies();
        StepChairBodies();
        var target = Target;
        if (target == null || !GodotObject.IsInstanceValid(target)) return;
        var civil = WorldRuntime.Current?.Field?.Civil;
        if (civil == null || !civil.BuildingsReady) return;
        // Above a height of 20, with nothing furnished or queued, restreaming is skipped. While
        // anything stands it keeps running, so it can still be dropped.
        if (TravelDetail.Height > 20f && _standing.Count == 0 && _pending.Count == 0) return;
        var at = target.GlobalPosition;
        // The target must move at least RestreamDistance (1) since the last restream.
        if (at.DistanceSquaredTo(_lastStreamAt) < RestreamDistance * RestreamDistance) return;
        _lastStreamAt = at;
        Restream(civil, at);
    }

    /// <summary>Drops the furnished storeys no longer wanted and queues the ones that now are.</summary>
    private void Restream(SettlementNetwork civil, Godot.Vector3 around)
    {
        // Called only for its side effect of reindexing _byId when the network changed; the result
        // is ignored.
        BuildingOf(civil, -1);
        List<long> gone = null;
        foreach (var (key, slice) in _standing)
        {
            // Standing storeys are judged with the wider margins, which gives the hysteresis.
            if (_byId.TryGetValue((int)(key >> 8), out var standing) && Wanted(standing, (int)(key & 0xFF), around, true)) continue;
            // Compartments are unregistered at once, while the node is still fading out.
            foreach (var id in slice.Compartments) _compartments.Remove(id);
            StreamFade.OutAndFree(slice.Node);
            (gone ??= new List<long>()).Add(key);
        }
        if (gone != null) foreach (var key in gone) _standing.Remove(key);
        var near = civil.BuildingIdsNear((float)around.X, (float)around.Z);
        for (var i = 0; i < near.Count; i++)
        {
            var building = civil.Buildings[near[i]];
            var dx = (float)(building.X - around.X);
            var dz = (float)(building.Z - around.Z);
            // The footprint reach, plus the door radius, plus 2 of slack, before a building is
            // looked at.
            var reach = building.Reach + DoorStreamIn + 2f;
            if (dx * dx + dz * dz > reach * reach) continue;
            for (int storeys = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.StoreysOf(building), level = 0; level < storeys; level++)
            {
                var key = SliceKey(building.Id, level);
                // _queued stops a storey from being enqueued twice while it waits.
                if (!_standing.ContainsKey(key) && Wanted(building, level, around, false) && _queued.Add(key)) _pending.Enqueue((building, level));
            }
        }
    }

    /// <summary>A building's doorways: door id, position and piece index, found once.</summary>
    private List<(long id, Godot.Vector3 at, int pieceIndex)> DoorsOf(SettlementBuilding building)
    {
        if (!_doorsOfBuilding.TryGetValue(building.Id, out var doors))
        {
            doors = new List<(long id, Godot.Vector3 at, int pieceIndex)>();
            for (var i = 0; i < building.Pieces.Length; i++)
            {
                var piece = building.Pieces[i];
                if (SettlementDoor.IsDoorway(piece.Piece)) doors.Add((SettlementDoor.Pack(building.Id, i), new Godot.Vector3(piece.X, piece.Y, piece.Z), i));
            }
            _doorsOfBuilding[building.Id] = doors;
        }
        return doors;
    }

    /// <summary>A doorway counts as open when its door is swung open or knocked down.</summary>
    private static bool IsDoorOpen(SettlementBuilding building, long doorId, int pieceIndex)
        => (BuildField.Current?.IsSettlementDoorOpen(doorId) ?? false)
           || (TownDamageField.Current?.IsDown(building.Id, pieceIndex) ?? false);

    /// <summary>Whether a storey should be furnished for someone at <paramref name="around"/>: they are
    /// inside on that storey or on a flight of stairs to it, or, for the ground floor, near an open door.
    /// A storey already standing gets wider margins, so it does not flicker at the edge.</summary>
    private bool Wanted(SettlementBuilding building, int level, Godot.Vector3 around, bool isStanding)
    {
        if (!FloorStands(building, level)) return false;
        var storeys = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.StoreysOf(building);
        if (level >= storeys) return false;
        var floorY = building.FloorY + level * StoreyRise;
        // Being inside is judged with a 0.8 margin for a standing storey and 0.2 for a new one.
        var margin = isStanding ? 0.8f : 0.2f;
        var bottom = building.FloorY - 0.5f;
        var top = building.FloorY + storeys * StoreyRise + 0.8f;
        var inside = around.Y >= bottom && around.Y <= top && building.Covers((float)around.X, (float)around.Z, margin);
        if (!inside)
        {
            // Only the ground floor streams in from outside.
            if (level != 0) return false;
            var radius = isStanding ? DoorStreamOut : DoorStreamIn;
            var reach = radius * radius;
            var doors = DoorsOf(building);
            // A building with no doorways furnishes its ground floor for anyone within the radius
            // of its footprint.
            if (doors.Count == 0) return building.Covers((float)around.X, (float)around.Z, radius);
            foreach (var (id, at, pieceIndex) in doors)
            {
                if (!IsDoorOpen(building, id, pieceIndex)) continue;
                var dx = (float)(around.X - at.X);
                var dy = (float)(around.Y - at.Y);
                var dz = (float)(around.Z - at.Z);
                // The door also has to be within 2.5 vertically, so someone on a roof or below
                // ground does not count.
                if (dx * dx + dz * dz <= reach && System.MathF.Abs(dy) <= 2.5f) return true;
            }
            return false;
        }
        var below = isStanding ? 0.6f : 0.4f;
        var above = isStanding ? 0.2f : -0.3f;
        // A new storey needs floorY - 0.4 to floorY + 2.4. A standing one keeps until floorY - 0.6
        // to floorY + 2.9.
        if (around.Y >= floorY - below && around.Y < floorY + StoreyRise + above) return true;
        // Someone on the stairs gets both the storey they left and the one they are climbing to.
        if (level > 0 && IsOnFlight(building, level - 1, around, isStanding)) return true;
        return level + 1 < storeys && IsOnFlight(building, level, around, isStanding);
    }

    /// <summary>Whether someone is on the flight of stairs from one storey to the next. Only
    /// buildings wide enough have stairs; the flights alternate between the two ends.</summary>
    private static bool IsOnFlight(SettlementBuilding building, int flight, Godot.Vector3 around, bool isStanding)
    {
        // Narrower than 7.9 means no stairs.
        if (building.Width < 7.9f) return false;
        var dx = (float)(around.X - building.X);
        var dz = (float)(around.Z - building.Z);
        var across = dx * building.ForwardZ - dz * building.ForwardX;
        var along = dx * building.ForwardX + dz * building.ForwardZ;
        var bottom = building.FloorY + flight * StoreyRise;
        var top = bottom + StoreyRise;
        var slack = isStanding ? 0.6f : 0.4f;
        if (around.Y < bottom - slack || around.Y > top + slack) return false;
        var side = isStanding ? 0.8f : 0.3f;
        var from = -building.Width * 0.5f - side;
        // The stairs occupy the first 8 across from one side wall.
        var to = -building.Width * 0.5f + 8f + side;
        if (across < from || across > to) return false;
        // Example: depth 6 gives 3 rows, so flight 0 is at the front and flight 1 at the back.
        // With a single row every flight is at the front.
        var rows = (int)System.MathF.Round(building.Depth / 2f);
        var atFront = flight % 2 == 0 || rows <= 1;
        var end = isStanding ? 0.8f : 0.4f;
        // The flight takes a 2.5 strip at its end of the building.
        return atFront
            ? along <= -building.Depth * 0.5f + 2.5f + end
            : along >= building.Depth * 0.5f - 2.5f - end;
    }

    /// <summary>Whether a storey still has its floor: a knocked-down floor piece on it means nothing
    /// is furnished there.</summary>
    private static bool FloorStands(SettlementBuilding building, int level)
    {
        var damage = TownDamageField.Current;
        // Nothing down anywhere means every floor stands.
        if (damage == null || damage.DownCount <= 0) return true;
        for (var i = 0; i < building.Pieces.Length; i++)
        {
            var piece = building.Pieces[i];
            if (damage.IsDown(building.Id, i) && LevelOf(building, piece.Y) == level && Zalteno.Core.Items.ItemDatabase.Has(piece.Piece)
                && BuildKinds.Of(Zalteno.Core.Items.ItemDatabase.Get(piece.Piece)) == BuildKind.Floor) return false;
        }
        return true;
    }

    /// <summary>A door swinging changes what is wanted, so the next frame restreams.</summary>
    private void OnSettlementDoorChanged(long id, bool open, bool immediate)
    {
        _lastStreamAt = new Godot.Vector3(float.MaxValue, 0f, float.MaxValue);
    }

    /// <summary>A piece falling or being rebuilt changes what is wanted, so the next frame restreams.</summary>
    private void OnTownPieceChanged(long key, bool standing)
    {
        _lastStreamAt = new Godot.Vector3(float.MaxValue, 0f, float.MaxValue);
    }

    /// <summary>Builds one storey's furniture, leaving out broken pieces, and registers its compartments.</summary>
    private void Furnish(SettlementBuilding building, int level)
    {
        var key = SliceKey(building.Id, level);
        if (_standing.ContainsKey(key)) return;
        var node = new Godot.Node3D { Name = $"Furnished{building.Id}_{level}" };
        var parts = new List<FurnitureCompartment>();
        // A headless host still builds pieces, without visuals, so their compartments and
        // colliders exist.
        var visible = !Zalteno.Core.App.LaunchOptions.Headless;
        foreach (var piece in PlanOf(building))
        {
            // Brokenness is read only at build time. A piece that mends while its storey stands
            // appears the next time the storey is furnished.
            if (LevelOf(building, piece.Y) != level || IsBroken(PieceKey(building.Id, piece.Index))) continue;
            // Compartments start in their recorded open state.
            node.AddChild(FurnitureArt.Build(building.Id, piece, visible, _open.Contains, parts));
        }
        var ids = new List<long>(parts.Count);
        foreach (var part in parts)
        {
            _compartments[part.CompartmentId] = part;
            ids.Add(part.CompartmentId);
        }
        AddChild(node);
        StreamFade.In(node);
        _standing[key] = (node, ids);
    }

    /// <summary>Swings a furnished compartment to match, with a sound unless it is immediate.</summary>
    private void OnChanged(long id, bool open, bool immediate)
    {
        // Compartments that are not furnished keep only their _open state and are swung when
        // built.
        if (!_compartments.TryGetValue(id, out var part) || !GodotObject.IsInstanceValid(part)) return;
        part.SetOpen(open, immediate);
        if (!immediate) Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.Place, part.GlobalPosition, -6f);
    }

    /// <summary>Asks to open or close a compartment.</summary>
    public void RequestToggle(long id)
    {
        // The host toggles as peer 1, so its claims apply.
        if (IsAuthority) ServerToggle(id, 1L);
        else RpcId(1, MethodName.SubmitToggle, id);
    }

    /// <summary>Authority only. Opens or closes a compartment, if the peer's claim allows it;
    /// the first opening since it restocked spills its loot.</summary>
    public bool ServerToggle(long id, long peer = 0L)
    {
        if (!IsAuthority || !TryResolve(id, out var piece, out var part)) return false;
        if (peer > 0L)
        {
            var claims = ClaimField.Current;
            if (claims != null && !claims.CanAct(Zalteno.Core.World.Gen.Civil.SettlementFurnishing.CompartmentPosition(piece, part), peer, out _, true)) return false;
        }
        // Add returns false for a compartment that is already open, which is then closed.
        var open = _open.Add(id);
        if (!open) _open.Remove(id);
        // The host raises Changed itself, because the Rpc does not run locally.
        Changed?.Invoke(id, open, false);
        Rpc(MethodName.Swung, id, open);
        // Only opening spills loot, and only once per restock period.
        if (open && !IsEmptied(id))
        {
            var at = Now();
            _looted[id] = at;
            Rpc(MethodName.Emptied, id, at);
            SpillLoot(piece, part);
        }
        return true;
    }

    /// <summary>The loot table a piece draws from.</summary>
    public static string PlaceOf(Zalteno.Core.World.Gen.Civil.FurniturePlacement piece)
    {
        // A "store" room chooses the table whatever the piece is.
        if (piece.Room == "store") return "store";
        return piece.Kind switch
        {
            Zalteno.Core.World.Gen.Civil.FurnitureKind.Wardrobe or Zalteno.Core.World.Gen.Civil.FurnitureKind.Dresser => "clothes",
            Zalteno.Core.World.Gen.Civil.FurnitureKind.Nightstand => "drawer",
            _ => piece.Room == "kitchen" ? "kitchen" : "drawer",
        };
    }

    /// <summary>Rolls a compartment's loot, richer further out from the world's centre, and drops it
    /// in a row in front of the compartment.</summary>
    private void SpillLoot(Zalteno.Core.World.Gen.Civil.FurniturePlacement piece, Zalteno.Core.World.Gen.Civil.Compartment part)
    {
        var world = WorldRuntime.Current;
        if (world == null) return;
        // Example: a piece at (300, 400) in a world of radius 1000 is 0.5 out. The Max keeps a
        // zero radius from dividing by zero.
        var outward = Godot.Mathf.Sqrt(piece.X * piece.X + piece.Z * piece.Z) / Godot.Mathf.Max(1f, world.Preset.WorldRadius);
        var loot = FurnitureLoot.Roll(PlaceOf(piece), outward, _lootRng);
        var at = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.CompartmentPosition(piece, part);
        var forward = new Godot.Vector3(piece.ForwardX, 0f, piece.ForwardZ);
        var right = new Godot.Vector3(piece.ForwardZ, 0f, -piece.ForwardX);
        for (var i = 0; i < loot.Count; i++)
        {
            // Items are centred in a 0.22-spaced row. With three items: -0.22, 0, 0.22.
            var offset = (i - (loot.Count - 1) * 0.5f) * 0.22f;
            var spot = at + forward * 0.3f + right * offset + Godot.Vector3.Up * 0.08f;
            Session.Drops.ServerSpawn(loot[i], spot, forward * 0.6f, Godot.Vector3.Zero);
        }
        GD.Print($"[furniture] {piece.Kind} ({piece.Room}, {outward:0.00} out) gave up "
            + (loot.Count == 0 ? "nothing" : string.Join(", ", loot.ConvertAll(s => $"{s.Count}x {s.ItemId}"))));
    }

    /// <summary>Host only: reads the world's save once.</summary>
    public void Load()
    {
        // The save is read once, and only on the host, so a client's _store stays null and it
        // never saves.
        if (!IsAuthority || _store != null) return;
        _store = FurnitureStore.LoadFrom(Zalteno.Core.App.UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach (var id in _store.Open) _open.Add(id);
        foreach (var (id, at) in _store.Looted) _looted[id] = at;
        foreach (var (id, at) in _store.Broken) _broken[id] = at;
    }

    /// <summary>Writes what is open, and what was looted or broken recently enough to still matter.</summary>
    public void Save()
    {
        if (_store == null) return;
        // Expired loot and break times are left out, so the save does not grow.
        _store.Save(_open, Recent(_looted), Recent(_broken));
    }

    private static Dictionary<long, double> Recent(Dictionary<long, double> times)
    {
        var now = Now();
        var recent = new Dictionary<long, double>();
        foreach (var (id, at) in times)
            if (now - at < RestockSeconds) recent[id] = at;
        return recent;
    }

    /// <summary>Host only: tells a late joiner who is asleep, who is sitting, and what is open,
    /// looted and broken.</summary>
    public void SendExistingTo(long peerId)
    {
        SendSleepersTo(peerId);
        SendSittersTo(peerId);
        // Sleepers and sitters are sent before this return, so they arrive even when nothing is
        // open, looted or broken.
        if (!IsAuthority || _open.Count == 0 && _looted.Count == 0 && _broken.Count == 0) return;
        var (looted, lootedAt) = Flatten(_looted);
        var (broken, brokenAt) = Flatten(_broken);
        // Dictionaries go over the wire as parallel id and time arrays.
        RpcId(peerId, MethodName.Replay, new List<long>(_open).ToArray(), looted, lootedAt, broken, brokenAt);
    }

    private static (long[] ids, double[] times) Flatten(Dictionary<long, double> times)
    {
        var ids = new long[times.Count];
        var at = new double[times.Count];
        var n = 0;
        foreach (var (id, time) in times)
        {
            ids[n] = id;
            at[n++] = time;
        }
        return (ids, at);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitToggle(long id)
    {
        if (!IsAuthority || !TryResolve(id, out var piece, out var part)) return;
        var at = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.CompartmentPosition(piece, part);
        var sender = Multiplayer.GetRemoteSenderId();
        // A sender farther than Reach + 1 from the compartment is refused.
        if (Session.Bodies.TryGetValue(sender, out var body) && body.GlobalPosition.DistanceSquaredTo(at) > (Reach + 1f) * (Reach + 1f)) return;
        ServerToggle(id, sender);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Swung(long id, bool open)
    {
        if (!FromHost()) return;
        if (open) _open.Add(id);
        else _open.Remove(id);
        Changed?.Invoke(id, open, false);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Emptied(long id, double at)
    {
        if (FromHost()) _looted[id] = at;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Replay(long[] open, long[] looted, double[] at, long[] broken, double[] brokenAt)
    {
        if (!FromHost()) return;
        foreach (var id in open)
        {
            _open.Add(id);
            // Replayed opens skip the swing animation and the sound.
            Changed?.Invoke(id, true, true);
        }
        for (var i = 0; i < looted.Length && i < at.Length; i++) _looted[looted[i]] = at[i];
        // Replayed breaks are applied as immediate, with no debris or sound.
        for (var i = 0; i < broken.Length && i < brokenAt.Length; i++) ApplyBroken(broken[i], brokenAt[i], true);
    }

    /// <summary>
    /// In Godot's high-level multiplayer the host is always peer 1.
    /// </summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    // ----- Sleeping -----

    /// <summary>Who is asleep in which bed: peer to bed id, as the host last said.</summary>
    public IReadOnlyDictionary<long, long> Sleepers => _sleepers;

    /// <summary>
    /// The range wraps past midnight: 18:00 and later, or before 05:00.
    /// </summary>
    public static bool IsSleepHour(float hourOfDay) => hourOfDay >= SleepFromHour || hourOfDay < SleepUntilHour;

    /// <summary>Whether another body already lies in a bed.</summary>
    public bool IsBedTaken(long bedId, long exceptPeer = 0L)
    {
        foreach (var (peer, bed) in _sleepers)
            if (bed == bedId && peer != exceptPeer) return true;
        return false;
    }

    /// <summary>Resolves a bed from its id, which is false for anything that is not a bed.</summary>
    public bool TryResolveBed(long bedId, out Zalteno.Core.World.Gen.Civil.FurniturePlacement piece)
    {
        piece = default;
        var world = WorldRuntime.Current;
        if (world == null) return false;
        var (buildingId, index, slot) = Zalteno.Core.World.Gen.Civil.SettlementFurnishing.Unpack(bedId);
        // Beds use the slot-0 key, the same way chairs do.
        if (slot != 0) return false;
        var building = BuildingOf(world.Field.Civil, buildingId);
        if (building == null) return false;
        var pieces = PlanOf(building);
        if (index >= pieces.Count || pieces[index].Kind != Zalteno.Core.World.Gen.Civil.FurnitureKind.Bed) return false;
        piece = pieces[index];
        return true;
    }

    /// <summary>Asks to lie down in a bed.</summary>
    public void RequestSleep(long bedId)
    {
        if (IsAuthority) ServerSleep(Multiplayer.GetUniqueId(), bedId);
        else RpcId(1, MethodName.SubmitSleep, bedId);
    }

    /// <summary>Asks to get up.</summary>
    public void RequestWake()
    {
        if (IsAuthority) ServerWake(Multiplayer.GetUniqueId());
        else RpcId(1, MethodName.SubmitWake);
    }

    /// <summary>Authority only. Lets someone close enough lie down in a free bed at night, if they
    /// are neither dead nor seated; the first sleeper of a night picks when it ends.</summary>
    public bool ServerSleep(long peerId, long bedId)
    {
        if (!IsAuthority || _sleepers.ContainsKey(peerId) || _sitters.ContainsKey(peerId)) return false;
        if (!TryResolveBed(bedId, out var piece) || IsBedTaken(bedId, peerId) || IsBroken(PieceKeyOf(bedId))) return false;
        if (!Session.Bodies.TryGetValue(peerId, out var body) || body is not Zalteno.Core.Actor.Player.PlayerController player) return false;
        if (player.IsDead || player.IsSeated) return false;
        var time = TimeManager.Instance;
        if (time == null || !IsSleepHour(time.GetTimeOfDayFloat())) return false;
        var at = new Godot.Vector3(piece.X, piece.Y, piece.Z);
        // Beds get 1.5 of slack: 4.7² = 22.09.
        if (player.GlobalPosition.DistanceSquaredTo(at) > (Reach + 1.5f) * (Reach + 1.5f)) return false;
        // Only the first sleeper of a night rolls the wake time. Later sleepers share it until
        // everyone is up and it resets to -1.
        if (_wakeAt < 0.0) _wakeAt = NextWake(time.TotalInGameSeconds);
        SetSleeping(peerId, bedId, true);
        Rpc(MethodName.Rested, peerId, bedId, true);
        GD.Print($"[sleep] peer {peerId} lies down at {time.Hour:D2}:{time.Minute:D2}; " + $"the night ends at {FormatHour(_wakeAt)}");
        return true;
    }

    /// <summary>Authority only. Gets someone out of bed.</summary>
    public void ServerWake(long peerId)
    {
        if (!IsAuthority || !_sleepers.TryGetValue(peerId, out var bedId)) return;
        SetSleeping(peerId, bedId, false);
        Rpc(MethodName.Rested, peerId, bedId, false);
    }

    /// <summary>
    /// A random hour between 5 and 7, drawn from the host's own generator.
    /// </summary>
    private double NextWake(double now) => NextWakeAfter(now, _sleepRng.RandfRange((float)WakeEarliestHour, (float)WakeLatestHour));

    /// <summary>The first moment after <paramref name="now"/> at which the clock reads <paramref name="wakeHour"/>.</summary>
    public static double NextWakeAfter(double now, double wakeHour)
    {
        // Example: now is day 3 at 23:00 (342000) and the wake hour is 6. Today's 06:00 is 280800,
        // which is already past, so the result is 367200, day 4 at 06:00. At 02:00 the same day's
        // 06:00 would be used.
        var today = System.Math.Floor(now / DaySeconds) * DaySeconds + wakeHour * 3600.0;
        return today > now ? today : today + DaySeconds;
    }

    private static double DaySeconds => 86400.0;

    private static string FormatHour(double totalSeconds)
    {
        // Example: 367200 % 86400 = 21600, which prints as "06:00".
        var ofDay = totalSeconds % DaySeconds;
        return $"{(int)(ofDay / 3600.0):D2}:{(int)(ofDay % 3600.0 / 60.0):D2}";
    }

    /// <summary>Wakes sleepers who are gone or dead, wakes everyone once the night is over, and runs
    /// the clock fast while everyone alive is asleep.</summary>
    private void StepSleepAuthority()
    {
        var time = TimeManager.Instance;
        if (time == null) return;
        if (_sleepers.Count > 0)
        {
            List<long> release = null;
            foreach (var peerId in _sleepers.Keys)
            {
                if (Session.Bodies.TryGetValue(peerId, out var body) && body is Zalteno.Core.Actor.Player.PlayerController player && !player.IsDead) continue;
                (release ??= new List<long>()).Add(peerId);
            }
            // Woken after the loop, because ServerWake changes _sleepers.
            if (release != null) foreach (var peerId in release) ServerWake(peerId);
        }
        if (_sleepers.Count > 0 && _wakeAt >= 0.0 && time.TotalInGameSeconds >= _wakeAt)
        {
            GD.Print($"[sleep] morning, {time.Hour:D2}:{time.Minute:D2}: everyone up");
            foreach (var peerId in new List<long>(_sleepers.Keys)) ServerWake(peerId);
        }
        // With nobody in bed, the next night rolls a fresh wake time.
        if (_sleepers.Count == 0) _wakeAt = -1.0;
        // The clock only races while someone is in a bed and no living player is awake. Dead
        // players do not hold it back.
        var racing = _sleepers.Count > 0 && EveryoneAsleep();
        // The time scale is set only when this changes, not every frame.
        if (racing != _racing)
        {
            _racing = racing;
            time.SetTimeScale(racing ? SleepTimeScale : 1.0);
        }
    }

    /// <summary>Whether no living player is awake.</summary>
    private bool EveryoneAsleep()
    {
        var awake = 0;
        foreach (var body in Session.Bodies.Values)
            if (body is Zalteno.Core.Actor.Player.PlayerController player && !player.IsDead && !player.IsSleeping) awake++;
        return awake == 0;
    }

    /// <summary>Records one body asleep, or not, then makes sure the body reflects it.</summary>
    private void SetSleeping(long peerId, long bedId, bool asleep)
    {
        if (asleep) _sleepers[peerId] = bedId;
        else _sleepers.Remove(peerId);
        Reconcile(peerId);
    }

    /// <summary>Re-applies every live body's pose from the record, every frame, so a body set up
    /// before its bed could be resolved still ends up in it.</summary>
    private void StepSleepBodies()
    {
        foreach (var peerId in Session.Bodies.Keys) Reconcile(peerId);
    }

    /// <summary>Lays down or stands up one body so its pose and the record agree. A body already
    /// in the bed the record names is left alone, which keeps this cheap enough to run every frame.</summary>
    private void Reconcile(long peerId)
    {
        if (!Session.Bodies.TryGetValue(peerId, out var node) || node is not Zalteno.Core.Actor.Player.PlayerController player || !GodotObject.IsInstanceValid(player)) return;
        var shouldSleep = _sleepers.TryGetValue(peerId, out var bedId);
        // Skipped while the bed cannot be resolved, then retried on a later frame.
        if (shouldSleep && player.SleepBedId != bedId && !player.IsDead && TryResolveBed(bedId, out var piece)) player.EnterBed(bedId, FurnitureBed.LiePose(piece));
        else if (!shouldSleep && player.IsSleeping) player.LeaveBed(TryResolveBed(player.SleepBedId, out var bed) ? FurnitureBed.StandAt(bed) : player.GlobalPosition + Godot.Vector3.Up * 0.6f);
    }

    /// <summary>Host only: tells a late joiner who is asleep where, the same way
    /// <see cref="SendExistingTo"/> tells them what is open.</summary>
    private void SendSleepersTo(long peerId)
    {
        if (!IsAuthority || _sleepers.Count == 0) return;
        var peers = new long[_sleepers.Count];
        var beds = new long[_sleepers.Count];
        var n = 0;
        foreach (var (peer, bed) in _sleepers)
        {
            peers[n] = peer;
            beds[n++] = bed;
        }
        RpcId(peerId, MethodName.ReplaySleepers, peers, beds);
    }

    /// <summary>Puts the clock back to normal speed if this host sped it up.</summary>
    private void ReleaseClock()
    {
        // The clock is restored only if this host sped it up, so another scale setter is left
        // alone.
        if (!_racing) return;
        _racing = false;
        TimeManager.Instance?.SetTimeScale(1.0);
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
        for (var i = 0; i < peers.Length && i < beds.Length; i++) SetSleeping(peers[i], beds[i], true);
    }
    }
}
