/*
 * Tracks fuel and lit state for the stove in each settlement building, and only the host changes
 * it. Request methods run the server handler directly on the host or send a Submit RPC to peer 1.
 * The handlers validate the player, change a StoveRecord, then BroadcastStove raises Changed and
 * pushes the whole record to the clients' caches. Burning is worked out lazily by Advance from
 * elapsed in-game seconds. It runs on load, on save, on every action, on a once-per-second host
 * tick, and on a copy for snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Sky;
using Interned = Zalteno.Core.Interned;

namespace Zalteno.Core.World.Towns;

/// <summary>
/// Server-owned stove fuel and lit state keyed by settlement building id.
/// Clients use RPCs and cached state; only the host mutates inventories or the save.
/// </summary>
public sealed partial class StoveField : Node
{
    public const string NodeName = "Stoves";
    /* One log is a day in the fire. Sticks: two = 1 log; one = 0.5 log (12h). */
    public const double SecondsPerLog = 24.0 * 60.0 * 60.0;
    /* 20 logs max (sticks count by equivalent). */
    public const double MaxFuelLogs = 20.0;
    /// <summary>
    /// TryValidateUse adds 0.75 to this, so a body can act from up to 4.25 units from the stove
    /// piece's position.
    /// </summary>
    public const float Reach = 3.5f;
    public const string LogItemId = "wood_log";
    public const string StickItemId = "stick";
    public const string MatchItemId = "matches";
    public const int ItemsPerAction = 1;

    /// <summary>
    /// Clamps to 0..ItemsPerAction, so a request for 5 moves 1 item and a request for -3 moves
    /// nothing.
    /// </summary>
    public static int AllowedCount(int requested) => Math.Clamp(requested, 0, ItemsPerAction);

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only if it still points at this instance, so a
    /// replacement node is not unset.
    /// </summary>
    public static StoveField? Current { get; private set; }
    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;

    /// <summary>
    /// Raised with the building id on the host after each broadcast, and on clients when an RPC
    /// updates the cache.
    /// </summary>
    public event Action<int>? Changed;

    /// <summary>
    /// On the host these are the live records that get saved; on clients they are a cache that only
    /// the authority RPCs overwrite.
    /// </summary>
    readonly Dictionary<int, StoveRecord> _stoves = new();
    /// <summary>
    /// Maps a building id to the position of its first "stove" piece, rebuilt whenever the civil
    /// layout object changes.
    /// </summary>
    readonly Dictionary<int, Vector3> _stovePositions = new();
    SettlementNetwork? _indexedFor;
    StoveStore? _store;
    /// <summary>
    /// Countdown in real seconds until _Process next advances lit stoves.
    /// </summary>
    double _litCheckIn = 1.0;
    const double LitCheckInterval = 1.0;

    /// <summary>
    /// Falls back to 0 when no TimeManager exists.
    /// </summary>
    static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0.0;

    public override void _Ready() => Current = this;
    public override void _ExitTree()
    {
        // Save is a no-op if Load never ran, since _store stays null.
        Save();
        if (Current == this) Current = null;
    }

    public override void _Process(double delta)
    {
        // Only the host burns fuel; clients extrapolate through GetSnapshot instead.
        if (!IsAuthority || _stoves.Count == 0) return;
        _litCheckIn -= delta;
        if (_litCheckIn > 0.0) return;
        _litCheckIn = LitCheckInterval;
        var now = Now();
        List<int>? expired = null;
        foreach (var (id, record) in _stoves)
        {
            if (!record.IsLit) continue;
            var wasLit = record.IsLit;
            var logs = record.StoredLogs;
            var sticks = record.StoredSticks;
            Advance(record, now);
            // Only stoves whose state changed are collected, and removal waits until after the
            // loop because the dictionary cannot change while it is being enumerated.
            if (record.IsLit != wasLit || record.StoredLogs != logs || record.StoredSticks != sticks)
            {
                (expired ??= new List<int>()).Add(id);
            }
        }
        if (expired != null)
        {
            foreach (var id in expired)
            {
                BroadcastStove(id, _stoves[id]);
                // A stove that burned out with nothing left stored returns to default and is
                // dropped once clients have been told.
                if (_stoves[id].IsDefault) _stoves.Remove(id);
            }
        }
    }

    public void Load()
    {
        // The store is keyed by world preset and seed, so each world keeps its own stove file.
        _store = StoveStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        _stoves.Clear();
        var now = Now();
        foreach (var (id, record) in _store.Stoves)
        {
            // Advancing with the current clock burns any game time that passed since each record
            // was last updated.
            Advance(record, now);
            if (!record.IsDefault) _stoves[id] = record;
        }
    }

    public void Save()
    {
        if (_store == null) return;
        var now = Now();
        // Advances every record first, so the saved burn time and timestamp match the current
        // clock.
        foreach (var record in _stoves.Values) Advance(record, now);
        _store.Save(_stoves);
    }

    /// <summary>
    /// Any other item scores 0, which ServerAddFuel treats as not a fuel.
    /// </summary>
    public static double FuelEquivalentOf(string itemId) => itemId switch
    {
        LogItemId => 1.0,
        StickItemId => 0.5,
        _ => 0.0,
    };

    /// <summary>
    /// Example: a lit stove with 3600 s left, 1 log and 0 sticks, advanced by 50000 s, uses up the
    /// 3600 s, pulls the log for 86400 s and ends with 40000 s left. If nothing can be pulled, the
    /// stove goes out.
    /// </summary>
    public static void Advance(StoveRecord record, double now)
    {
        if (!record.IsLit)
        {
            // An unlit stove only moves its timestamp, so idle time is never burned after
            // relighting.
            record.LastUpdatedAt = now;
            return;
        }
        // Clamped so a clock that moved backwards burns nothing.
        var elapsed = Math.Max(0.0, now - record.LastUpdatedAt);
        record.LastUpdatedAt = now;
        if (elapsed <= 0.0) return;
        for (var guard = 0; guard < 48; guard++)
        {
            if (record.BurnSecondsLeft > elapsed)
            {
                record.BurnSecondsLeft -= elapsed;
                return;
            }
            elapsed -= record.BurnSecondsLeft;
            record.BurnSecondsLeft = 0.0;
            if (!PullNextFuel(record))
            {
                record.IsLit = false;
                return;
            }
        }
    }

    /// <summary>
    /// Logs go first, then pairs of sticks for a full day, then a lone stick for half a day (43200
    /// s).
    /// </summary>
    static bool PullNextFuel(StoveRecord record)
    {
        if (record.StoredLogs > 0)
        {
            record.StoredLogs--;
            record.BurnSecondsLeft = SecondsPerLog;
            return true;
        }
        if (record.StoredSticks >= 2)
        {
            record.StoredSticks -= 2;
            record.BurnSecondsLeft = SecondsPerLog;
            return true;
        }
        if (record.StoredSticks == 1)
        {
            record.StoredSticks = 0;
            record.BurnSecondsLeft = SecondsPerLog * 0.5;
            return true;
        }
        return false;
    }

    public (bool Lit, int Logs, int Sticks, double BurnSecondsLeft) GetSnapshot(int buildingId)
    {
        // An unknown id reads as unlit and empty.
        if (!_stoves.TryGetValue(buildingId, out var record)) return (false, 0, 0, 0.0);
        var now = Now();
        /* Cached state may lag TimeManager; advance a copy. */
        var copy = new StoveRecord
        {
            IsLit = record.IsLit,
            StoredLogs = record.StoredLogs,
            StoredSticks = record.StoredSticks,
            BurnSecondsLeft = record.BurnSecondsLeft,
            LastUpdatedAt = record.LastUpdatedAt,
        };
        Advance(copy, now);
        return (copy.IsLit, copy.StoredLogs, copy.StoredSticks, copy.BurnSecondsLeft);
    }

    public bool IsLit(int buildingId) => GetSnapshot(buildingId).Lit;

    public void RequestAddFuel(int buildingId, string itemId, int count)
    {
        // The host handles its own request with its own peer id; clients send to peer 1, the
        // server.
        if (IsAuthority) ServerAddFuel(Multiplayer.GetUniqueId(), buildingId, itemId, count);
        else RpcId(1, MethodName.SubmitAddFuel, buildingId, itemId, count);
    }

    public void RequestTakeFuel(int buildingId, string itemId, int count)
    {
        if (IsAuthority) ServerTakeFuel(Multiplayer.GetUniqueId(), buildingId, itemId, count);
        else RpcId(1, MethodName.SubmitTakeFuel, buildingId, itemId, count);
    }

    public void RequestLight(int buildingId)
    {
        if (IsAuthority) ServerLight(Multiplayer.GetUniqueId(), buildingId);
        else RpcId(1, MethodName.SubmitLight, buildingId);
    }

    public void RequestExtinguish(int buildingId)
    {
        if (IsAuthority) ServerExtinguish(Multiplayer.GetUniqueId(), buildingId);
        else RpcId(1, MethodName.SubmitExtinguish, buildingId);
    }

    /// <summary>
    /// Passes only on the authority, for a valid body with an Inventory child, within reach of an
    /// indexed stove, and allowed by the claim field when one exists.
    /// </summary>
    bool TryValidateUse(long peer, int buildingId, out PlayerInventory? bag)
    {
        bag = null;
        if (IsAuthority
            && Session.Bodies.TryGetValue(peer, out var body)
            && GodotObject.IsInstanceValid(body)
            && body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is { } inv
            && TryGetStovePosition(buildingId, out var pos)
            && body.GlobalPosition.DistanceTo(pos) <= Reach + 0.75f
            && (ClaimField.Current is not { } claim || claim.CanAct(pos, peer, out _, true)))
        {
            bag = inv;
            return true;
        }
        return false;
    }

    bool TryGetStovePosition(int buildingId, out Vector3 position)
    {
        var civil = Session.Runtime?.Field.Civil;
        // Compared by reference, so the index is rebuilt only when a different civil object
        // appears.
        if (civil != null && !ReferenceEquals(_indexedFor, civil))
        {
            _stovePositions.Clear();
            foreach (var building in civil.Buildings)
            {
                foreach (var piece in building.Pieces)
                {
                    if (piece.Piece != "stove") continue;
                    _stovePositions[building.Id] = new Vector3(piece.X, piece.Y, piece.Z);
                    // Only the first stove piece in each building is indexed.
                    break;
                }
            }
            _indexedFor = civil;
        }
        return _stovePositions.TryGetValue(buildingId, out position);
    }

    StoveRecord GetOrCreate(int buildingId)
    {
        if (!_stoves.TryGetValue(buildingId, out var record))
        {
            // A new record is stamped with the current time, so no burn is backfilled.
            record = new StoveRecord { LastUpdatedAt = Now() };
            _stoves[buildingId] = record;
        }
        else
        {
            // An existing record is advanced first, so fuel counts are current before the change.
            Advance(record, Now());
        }
        return record;
    }

    void ServerAddFuel(long peer, int buildingId, string itemId, int count)
    {
        count = AllowedCount(count);
        if (count <= 0 || !TryValidateUse(peer, buildingId, out var bag) || bag == null) return;
        var equivalent = FuelEquivalentOf(itemId);
        if (equivalent <= 0) return;
        var record = GetOrCreate(buildingId);
        var room = MaxFuelLogs - record.StoredFuelLogs;
        // Example: 19.5 log equivalents stored leaves 0.5 room; logs fit floor(0.500001/1)=0 and
        // sticks fit floor(0.500001/0.5)=1. The 1e-6 absorbs floating-point error.
        var maxFit = (int)Math.Floor((Math.Max(0.0, room) + 1e-6) / equivalent);
        var available = bag.Main.CountOf(itemId);
        var take = Math.Min(count, Math.Min(maxFit, available));
        if (take <= 0)
        {
            // Only a full stove is reported; a player who simply has none gets no message.
            if (maxFit <= 0) bag.Notify("The stove is full (20.0 logs max).");
            return;
        }
        // Items leave the bag before the stove count rises; if the take fails, the stove is left
        // unchanged.
        if (!bag.ServerTake([(itemId, take)])) return;
        if (itemId == LogItemId) record.StoredLogs += take;
        else record.StoredSticks += take;
        BroadcastStove(buildingId, record);
    }

    void ServerTakeFuel(long peer, int buildingId, string itemId, int count)
    {
        count = AllowedCount(count);
        if (count <= 0 || !TryValidateUse(peer, buildingId, out var bag) || bag == null) return;
        if (itemId != LogItemId && itemId != StickItemId) return;
        var record = GetOrCreate(buildingId);
        var stored = itemId == LogItemId ? record.StoredLogs : record.StoredSticks;
        var take = Math.Min(count, stored);
        if (take <= 0) return;
        // The bag may take only part of the stack, so moved can be smaller than take.
        var room = bag.Main.RoomFor(new ItemStack(itemId, take));
        var moved = Math.Min(take, room);
        if (moved <= 0)
        {
            bag.Notify("Your bag is full.");
            return;
        }
        // The bag is credited first and the stove is decremented only if the give succeeds.
        if (!bag.ServerGive(new ItemStack(itemId, moved))) return;
        if (itemId == LogItemId) record.StoredLogs -= moved;
        else record.StoredSticks -= moved;
        BroadcastStove(buildingId, record);
        if (record.IsDefault) _stoves.Remove(buildingId);
    }

    void ServerTakeAllFuel(long peer, int buildingId)
    {
        if (!_stoves.TryGetValue(buildingId, out var record)) return;
        /* Take logs first; each call takes one item until empty. */
        ServerTakeFuel(peer, buildingId, record.StoredLogs > 0 ? LogItemId : StickItemId, ItemsPerAction);
    }

    void ServerLight(long peer, int buildingId)
    {
        if (!TryValidateUse(peer, buildingId, out var bag) || bag == null) return;
        var record = GetOrCreate(buildingId);
        if (record.IsLit) return;
        // Remaining burn time counts as fuel, so a stove put out mid-burn can be relit without
        // adding wood.
        if (record.BurnSecondsLeft <= 0.0 && record.StoredLogs <= 0 && record.StoredSticks <= 0)
        {
            bag.Notify("Add wood logs or sticks first.");
            return;
        }
        if (bag.Main.CountOf(MatchItemId) <= 0)
        {
            bag.Notify("You need matches to light the stove.");
            return;
        }
        // One match is used up for each successful light.
        if (!bag.ServerTake([(MatchItemId, 1)])) return;
        record.IsLit = true;
        // Restamped so the time the stove spent unlit is not burned by the next Advance.
        record.LastUpdatedAt = Now();
        // Loads the first fuel only when nothing is partly burned; otherwise the leftover burn
        // time resumes.
        if (record.BurnSecondsLeft <= 0.0) PullNextFuel(record);
        BroadcastStove(buildingId, record);
    }

    void ServerExtinguish(long peer, int buildingId)
    {
        if (!TryValidateUse(peer, buildingId, out var _)) return;
        var record = GetOrCreate(buildingId);
        if (!record.IsLit) return;
        // BurnSecondsLeft is kept, and Advance stops counting once IsLit is false.
        record.IsLit = false;
        record.LastUpdatedAt = Now();
        BroadcastStove(buildingId, record);
        if (record.IsDefault) _stoves.Remove(buildingId);
    }

    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority || _stoves.Count == 0) return;
        var now = Now();
        // Parallel arrays, where index i of each list describes the same stove, because the RPC
        // sends arrays rather than records.
        var ids = new List<int>(_stoves.Count);
        var lits = new List<int>(_stoves.Count);
        var logs = new List<int>(_stoves.Count);
        var sticks = new List<int>(_stoves.Count);
        var burns = new List<double>(_stoves.Count);
        var ats = new List<double>(_stoves.Count);
        foreach (var (id, record) in _stoves)
        {
            // Advanced before sending so the joining peer gets current values; defaults are
            // skipped.
            Advance(record, now);
            if (record.IsDefault) continue;
            ids.Add(id);
            lits.Add(record.IsLit ? 1 : 0);
            logs.Add(record.StoredLogs);
            sticks.Add(record.StoredSticks);
            burns.Add(record.BurnSecondsLeft);
            ats.Add(record.LastUpdatedAt);
        }
        if (ids.Count > 0)
        {
            RpcId(peerId, MethodName.ReplayRpc, ids.ToArray(), lits.ToArray(), logs.ToArray(),
                sticks.ToArray(), burns.ToArray(), ats.ToArray());
        }
    }

    void BroadcastStove(int buildingId, StoveRecord record)
    {
        Changed?.Invoke(buildingId);
        // Changed always fires locally; the RPC is sent only when there are connected peers.
        if (Multiplayer.MultiplayerPeer != null && Multiplayer.GetPeers().Length > 0)
        {
            Rpc(MethodName.StoveChangedRpc, buildingId, record.IsLit, record.StoredLogs,
                record.StoredSticks, record.BurnSecondsLeft, record.LastUpdatedAt);
        }
    }

    /// <summary>
    /// AnyPeer lets clients call this, but the peer used for validation comes from the transport's
    /// sender id, not from the arguments.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    void SubmitAddFuel(int buildingId, string itemId, int count)
        => ServerAddFuel(Multiplayer.GetRemoteSenderId(), buildingId, itemId, count);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    void SubmitTakeFuel(int buildingId, string itemId, int count)
        => ServerTakeFuel(Multiplayer.GetRemoteSenderId(), buildingId, itemId, count);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    void SubmitTakeAllFuel(int buildingId)
        => ServerTakeAllFuel(Multiplayer.GetRemoteSenderId(), buildingId);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    void SubmitLight(int buildingId) => ServerLight(Multiplayer.GetRemoteSenderId(), buildingId);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    void SubmitExtinguish(int buildingId) => ServerExtinguish(Multiplayer.GetRemoteSenderId(), buildingId);

    [Rpc(MultiplayerApi.RpcMode.Authority)]
    void StoveChangedRpc(int buildingId, bool lit, int logs, int sticks, double burn, double at)
    {
        // Accepts updates only from peer 1, the server.
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        var record = new StoveRecord
        {
            IsLit = lit,
            StoredLogs = logs,
            StoredSticks = sticks,
            BurnSecondsLeft = burn,
            LastUpdatedAt = at,
        };
        // A default record is removed from the cache rather than stored, matching what the host
        // keeps.
        if (record.IsDefault) _stoves.Remove(buildingId);
        else _stoves[buildingId] = record;
        Changed?.Invoke(buildingId);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority)]
    void ReplayRpc(int[] ids, int[] lits, int[] logs, int[] sticks, double[] burns, double[] ats)
    {
        if (Multiplayer.GetRemoteSenderId() != 1) return;
        // A replay replaces the whole cache, so stale entries from an earlier session are cleared.
        _stoves.Clear();
        // Uses the shortest array so mismatched lengths cannot index out of range.
        var count = Math.Min(ids.Length, Math.Min(lits.Length, Math.Min(logs.Length,
            Math.Min(sticks.Length, Math.Min(burns.Length, ats.Length)))));
        for (var i = 0; i < count; i++)
        {
            _stoves[ids[i]] = new StoveRecord
            {
                IsLit = lits[i] != 0,
                StoredLogs = logs[i],
                StoredSticks = sticks[i],
                BurnSecondsLeft = burns[i],
                LastUpdatedAt = ats[i],
            };
            Changed?.Invoke(ids[i]);
        }
    }
}
