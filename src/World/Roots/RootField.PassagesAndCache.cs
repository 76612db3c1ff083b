/*
 * Runs the host-authoritative side of a root network: locating the node a position falls under,
 * computing how strongly nearby nodes hold the ground, tracking attuned nodes and open passages,
 * moving the network's surge through Idle, Pending, Active and Survived, and serving a shared item
 * cache. Each player action starts in a Request method: on the host it calls the matching Server
 * method directly, and on a client it sends an RPC to peer 1, which ends up in the same Server
 * method. Server methods check the peer's position against the host's own copy of that player's
 * body, then change the shared sets, persist them, broadcast an RPC and raise a local event.
 * Client-side RPC handlers accept only calls sent by peer 1. Load runs once on the host; it fills
 * the sets from the store and then reconciles them, and SendExistingTo replays that state to peers
 * who join later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Roots;

public sealed partial class RootField : Node
{
    /// <summary>The nearest node whose reach covers the given position.</summary>
    public bool TryFindNear(Vector3 at, out RootNode found)
    {
        // Only the X and Z axes count, compared as squared distances. For a node at (10,0,0) with
        // reach 5 and a query at (13,y,4), dx=-3 and dz=-4 give d=25, which equals 25, so the node
        // covers the point. On equal distances the strict less-than keeps the earlier node.
        found = default!;
        if (Network == null) return false;
        float best = float.MaxValue;
        foreach (RootNode n in Network.Nodes)
        {
            float dx = (float)(n.Position.X - at.X), dz = (float)(n.Position.Z - at.Z);
            float d = dx * dx + dz * dz;
            if (d <= n.Reach * n.Reach && d < best) { best = d; found = n; }
        }
        // best moves off float.MaxValue only when some node covered the point, so it doubles as
        // the found flag.
        return best < float.MaxValue;
    }

    /// <summary>The held-land factor at <paramref name="at"/>; 1 where nothing is held.</summary>
    public float HeldFactor(Vector3 at)
    {
        RootNetwork? network = Network;
        // With no open passages the host skips the full computation and reports no relief.
        if (network == null || _open.Count == 0) return 1f;
        // The instance's lookups are passed in as delegates so the static version can be evaluated
        // without a live node.
        return HeldFactorOf(network, IsOpen, IsAttuned, _surge == SurgeState.Survived, at, IsRooted, Ending);
    }

    /// <summary>Held-land relief as a pure function.</summary>
    public static float HeldFactorOf(
        RootNetwork network, Func<long, bool> isOpen, Func<MonolithId, bool> isAttuned, bool survived, Vector3 at,
        Func<MonolithId, bool>? isRooted = null, RootEnding ending = RootEnding.None)
    {
        // A Sever ending cancels all relief, whatever is attuned or rooted.
        if (ending == RootEnding.Sever) return 1f;
        // After a survived surge the base radius is a fixed 225 and the base factor switches to
        // HeldFactorAfter.
        float radius = survived ? 225f : HeldRadius;
        float factor = survived ? HeldFactorAfter : HeldFactorBefore;
        float held = 1f;
        foreach (RootNode node in network.Nodes)
        {
            // Only attuned nodes with at least one linked neighbour hold ground.
            if (!isAttuned(node.Id)) continue;
            if (network.Linked(node.Id, isOpen, isAttuned).Count == 0) continue;
            // A rooted node reaches half again as far and holds its land down to 15%; Hold doubles every radius.
            float r = radius * (isRooted != null && isRooted(node.Id) ? 1.5f : 1f) * (ending == RootEnding.Hold ? 2f : 1f);
            // The Hold ending overrides both other choices with 0.1.
            float climb = ending == RootEnding.Hold ? 0.1f : (isRooted != null && isRooted(node.Id) ? 0.15f : factor);
            float dx = (float)(node.Position.X - at.X), dz = (float)(node.Position.Z - at.Z);
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            // It falls smoothly, not at the gate: full relief on the stone, then a long fade to the floor.
            float blend = 1f - Mathf.SmoothStep(r * 0.6f, r, dist);
            // The strongest node a climber is near sets the ground. Two never cancel.
            held = Mathf.Min(held, Mathf.Lerp(1f, climb, blend));
        }
        // The result lies between the smallest climb used and 1, and stays 1 when no qualifying
        // node is within range.
        return held;
    }

    public bool IsWhole()
    {
        RootNetwork? network = Network;
        return network != null && IsWhole(network);
    }

    bool IsWhole(RootNetwork network)
    {
        // A network of fewer than three nodes is never whole.
        if (network.Nodes.Count < 3) return false;
        foreach (RootNode n in network.Nodes)
            if (!IsAttuned(n.Id)) return false;
        // Comparing against Nodes.Count - 1 means every node other than the first must be
        // reachable from the first through open passages and attuned nodes.
        return network.Linked(network.Nodes[0].Id, IsOpen, IsAttuned).Count == network.Nodes.Count - 1;
    }

    void CheckWhole()
    {
        // Only Idle advances, so the announcement goes out once per network and never after
        // Pending.
        if (_surge != SurgeState.Idle || !IsWhole()) return;
        SetSurge(SurgeState.Pending);
        Session?.SendChat("Every node is awake. The whole network hums as one. Tonight it will be heard.");
    }

    public bool ServerBeginSurge()
    {
        // Active can only be reached from Pending, and only on the host.
        if (!IsAuthority || _surge != SurgeState.Pending) return false;
        SetSurge(SurgeState.Active);
        return true;
    }

    public void ServerSurgeSurvived()
    {
        // Survived can only be reached from Active.
        if (!IsAuthority || _surge != SurgeState.Active) return;
        SetSurge(SurgeState.Survived);
        Session?.SendChat("The network settles. The ground around every node is held, and it will stay held.");
    }

    /// <summary>
    /// The order is store, persist, broadcast, then local event, so the saved state and the peers'
    /// state match before local listeners react. The RPC is skipped when the node is outside the
    /// scene tree.
    /// </summary>
    void SetSurge(SurgeState state)
    {
        _surge = state;
        Persist();
        if (IsInsideTree()) Rpc(MethodName.SurgeChangedRpc, (int)state);
        SurgeChanged?.Invoke(state);
    }

    public bool CanWalk(MonolithId from, MonolithId to)
    {
        // Sever presents no walk at all.
        if (Ending != RootEnding.Sever && Network is { } n) return n.Linked(from, IsOpen, IsAttuned).Contains(to);
        return false;
    }

    // ------------------------------------------------------------------
    // Client side. Every request goes to the host, who is the only one who may
    // decide, and the host's own presses go through the same path.
    // ------------------------------------------------------------------

    public void RequestAttune(MonolithId id, Vector3 from)
    {
        // The host's own presses use its local peer id, so they pass the same checks as a remote
        // client's.
        if (IsAuthority) ServerAttune(id, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitAttune, id.Packed, from);
    }

    public void RequestRestore(long edgeId, MonolithId at, Vector3 from)
    {
        if (IsAuthority) ServerRestore(edgeId, at, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitRestore, edgeId, at.Packed, from);
    }

    public void RequestWalk(MonolithId from, MonolithId to, Vector3 standingAt)
    {
        if (IsAuthority) ServerWalk(from, to, standingAt, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitWalk, from.Packed, to.Packed, standingAt);
    }

    public void RequestDeposit(int slot, int count, MonolithId at, Vector3 from)
    {
        if (IsAuthority) ServerDeposit(slot, count, at, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitDeposit, slot, count, at.Packed, from);
    }

    public void RequestWithdraw(int slot, int count, MonolithId at, Vector3 from)
    {
        if (IsAuthority) ServerWithdraw(slot, count, at, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitWithdraw, slot, count, at.Packed, from);
    }

    /// <summary>
    /// Returns null when the peer has no body or the body has been freed.
    /// </summary>
    PlayerInventory? BagOf(long peer)
    {
        if (!Session.Bodies.TryGetValue(peer, out Node3D? body) || !GodotObject.IsInstanceValid(body)) return null;
        return body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
    }

    /// <summary>Where a peer actually is, from the host's own body, or the claimed position when there is no body.</summary>
    Vector3 StandingOf(long peer, Vector3 claimed) =>
        Session?.Bodies != null && Session.Bodies.TryGetValue(peer, out Node3D? body) && GodotObject.IsInstanceValid(body)
            ? body.GlobalPosition : claimed;

    bool AtAwakeNode(Vector3 from, MonolithId at)
    {
        // The nearest node covering the position must be the named node, and it must be attuned.
        return TryFindNear(from, out RootNode n) && n.Id == at && IsAttuned(at);
    }

    /// <summary>The cache is only reachable at an awake node.</summary>
    public void ServerDeposit(int slot, int count, MonolithId at, Vector3 from, long peer)
    {
        // Off the host the bag stays null, so the whole call does nothing.
        PlayerInventory? bag = IsAuthority ? BagOf(peer) : null;
        if (bag == null || !AtAwakeNode(StandingOf(peer, from), at)) return;
        // The items leave the bag before the cache sees them, and nothing is persisted when the
        // take fails.
        ItemStack? taken = bag.ServerTakeSlot(slot, count);
        if (taken == null) return;
        int back = Cache.Add(taken);
        Persist();
        BroadcastCache();
        // When Cache.Add reports a nonzero remainder, the taken stack object is given back to the
        // bag.
        if (back > 0) bag.ServerGive(taken);
    }

    public void ServerWithdraw(int slot, int count, MonolithId at, Vector3 from, long peer)
    {
        PlayerInventory? bag = IsAuthority ? BagOf(peer) : null;
        if (bag == null || !AtAwakeNode(StandingOf(peer, from), at)) return;
        ItemStack? stack = Cache[slot];
        if (stack == null) return;
        // The amount is at least 1, capped by the stack size and the bag's room. For example,
        // count 0 with stack 6 and room 4 gives 1, and count 10 gives 4. No room gives 0.
        int n = Mathf.Min(Mathf.Max(1, count), Mathf.Min(stack.Count, bag.Main.RoomFor(stack)));
        if (n <= 0) { bag.Notify("Your bag is full."); return; }
        ItemStack? got = stack.Take(n);
        if (got == null) return;
        // The reduced stack is assigned back to its slot before persisting and broadcasting.
        Cache[slot] = stack;
        Persist();
        BroadcastCache();
        bag.ServerGive(got);
    }

    /// <summary>
    /// Does nothing until Load or Save has created the store. It only captures; Save writes.
    /// </summary>
    void Persist() => _store?.Capture(_attuned, _open, PersistedSurge, Cache.ToArray(), _rooted, (int)Ending, _unlocked, _contractRounds, _stocked, _bossDoorsUnlocked);

    void BroadcastCache()
    {
        // The whole cache array goes to every peer, and each client accepts it only at the exact
        // slot count and only from the host.
        Rpc(MethodName.CacheContents, Cache.ToArray());
        CacheChanged?.Invoke();
    }

    public bool ServerAttune(MonolithId id, Vector3 from, long peer)
    {
        if (!IsAuthority) return false;
        // A chain network refuses attunement.
        if (IsChain) { Refuse(peer, RootRequest.Attune, id.Packed); return false; }
        // Short-circuit order means one CellItem is taken from the bag only after the node is
        // known to be unattuned and the peer is standing at it.
        bool spent = !IsAttuned(id)
                  && TryFindNear(StandingOf(peer, from), out RootNode n) && n.Id == id
                  && BagOf(peer) is { } bag && bag.ServerTake([(CellItem, 1)]);
        if (!spent) { Refuse(peer, RootRequest.Attune, id.Packed); return false; }
        AttuneNow(id, peer);
        return true;
    }

    void AttuneNow(MonolithId id, long peer)
    {
        // Falls back to 0 when no TimeManager exists.
        double at = TimeManager.Instance?.TotalInGameSeconds ?? 0;
        _attuned[id.Packed] = at;
        Persist();
        GD.Print($"[roots] {id} attuned by peer {peer}");
        if (IsInsideTree()) Rpc(MethodName.NodeAttuned, id.Packed, at, peer);
        Attuned?.Invoke(id, peer, true);
        // Attuning can complete the network, so wholeness is checked after each one.
        CheckWhole();
    }

    public bool ServerRestore(long edgeId, MonolithId at, Vector3 from, long peer)
    {
        if (!IsAuthority) return false;
        if (IsChain) { Refuse(peer, RootRequest.Restore, edgeId); return false; }
        RootEdge edge = default; RootNode node = default;
        RootNetwork? network = Network;
        // The edge must exist, be a kind other than Passage, touch the node, and still be closed.
        // The node must be attuned and must be the one covering the peer's host-side position.
        bool valid = network != null
            && network.TryGetEdge(edgeId, out edge) && edge.Blockage != Blockage.Passage
            && edge.Touches(at) && !IsOpen(edgeId)
            && IsAttuned(at)
            && TryFindNear(StandingOf(peer, from), out node) && node.Id == at;
        if (!valid) { Refuse(peer, RootRequest.Restore, edgeId); return false; }
        // Infested edges cost no items. They start a nest fight instead, and CheckNests opens the
        // passage once the nest is cleared.
        if (edge.Blockage == Blockage.Infested) return StartClearing(edge, node, peer);
        PlayerInventory? bag = BagOf(peer);
        // The edge's cost list is converted to item and count pairs for a single take from the
        // bag.
        if (bag == null || !bag.ServerTake(RootNetwork.CostOf(edge).Select(c => (c.ItemId, c.Count)).ToList()))
        {
            Refuse(peer, RootRequest.Restore, edgeId);
            return false;
        }
        OpenPassage(edgeId, peer);
        return true;
    }

    void OpenPassage(long edgeId, long peer)
    {
        // Adding an edge that is already open changes nothing in the set, but the rest of the
        // steps still run.
        _open.Add(edgeId);
        Persist();
        GD.Print($"[roots] passage {edgeId} opened by peer {peer}");
        if (IsInsideTree()) Rpc(MethodName.PassageOpenedRpc, edgeId, peer);
        PassageOpened?.Invoke(edgeId, peer, true);
        CheckWhole();
    }

    /// <summary>
    /// Ticks only increase, so the unsigned subtraction does not wrap. The nest counts as dragged
    /// only once strictly more than NestPatienceMs has passed.
    /// </summary>
    internal static bool NestDragged(ulong startedMs, ulong nowMs) => nowMs - startedMs > NestPatienceMs;

    public bool IsClearing(long edgeId) => _clearing.Contains(edgeId);

    public event Action? ClearingChanged;

    bool StartClearing(RootEdge edge, RootNode node, long peer)
    {
        // Only one nest can be pending per edge at a time.
        if (_nests.ContainsKey(edge.Id)) { Session.SendChat("Something is already stirring in that passage."); return false; }

        AnimalField? animals = AnimalField.Current;
        WorldRuntime? world = WorldRuntime.Current;
        if (animals == null || world == null) { Refuse(peer, RootRequest.Restore, edge.Id); return false; }

        Vector3 standing = StandingOf(peer, node.Position);
        var placed = new List<AnimalRecord>();
        int wanted = RootNetwork.NestSize(edge);
        var rng = new RandomNumberGenerator();
        rng.Randomize();
        // Attempts are capped at four per wanted animal, so a nest of 3 gets at most 12 attempts,
        // and the loop stops early once full.
        for (int tries = 0; tries < wanted * 4 && placed.Count < wanted; tries++)
        {
            float angle = (float)rng.RandfRange(0, Mathf.Tau);
            // Spawn points lie on a ring between 15.8 and 25.8 m from the node.
            float ring = (float)rng.RandfRange(15.8f, 25.8f);
            float x = (float)(node.Position.X + Mathf.Cos(angle) * ring);
            float z = (float)(node.Position.Z + Mathf.Sin(angle) * ring);
            float y = world.HeightAt(x, z);
            // Points where the terrain height is below 1 are skipped and use up a try.
            if (y < 1f) continue;
            var at = new Vector3(x, y, z);
            // Facing is the angle of the direction from the peer's standing spot to the spawn
            // point, taken as Atan2 of X over Z.
            float facing = (float)Mathf.Atan2(at.X - standing.X, at.Z - standing.Z);
            if (animals.ServerSpawn("zombie", at, facing, out AnimalRecord? r, 1f) && r != null)
            {
                placed.Add(r);
                // Each animal that spawns is lured toward the requesting peer at its standing
                // spot.
                AnimalBrain.OnLured(r, Quarry.Player(peer), standing, 90f);
            }
        }
        // A nest that could not be stocked is no stop at all: a free climb through a gate the live game refuses.
        if (placed.Count == 0) { Refuse(peer, RootRequest.Restore, edge.Id); return false; }

        // The start time lets NestDragged end a nest that lasts too long.
        _nests[edge.Id] = new Nest(peer, Godot.Time.GetTicksMsec(), placed);
        SetClearing(edge.Id, true);
        Session.SendChat("The ground shudders. Something that was asleep in the passage has been woken.");
        GD.Print($"[roots] nest of {placed.Count} woken in passage {edge.Id} by peer {peer}");
        return true;
    }

    void CheckNests()
    {
        // Nests are left alone until an AnimalField exists.
        if (_nests.Count == 0 || AnimalField.Current == null) return;
        ulong now = Godot.Time.GetTicksMsec();
        List<long>? resolved = null;
        foreach ((long edgeId, Nest nest) in _nests)
        {
            bool done = true;
            foreach (AnimalRecord mob in nest.Mobs)
                if (!mob.IsDead && AnimalField.Current!.Animals.Contains(mob)) { done = false; break; }

            if (done)
            {
                (resolved ??= new()).Add(edgeId);
                // The passage opens credited to the peer who woke the nest.
                OpenPassage(edgeId, nest.Peer);
                Session.SendChat("The passage falls quiet. It is clear.");
            }
            else if (NestDragged(nest.StartedMs, now))
            {
                (resolved ??= new()).Add(edgeId);
                // On timeout the nest is dropped without opening the passage, and its animals are
                // left as they are.
                Session.SendChat("The passage goes still again. What woke is out there somewhere.");
            }
        }
        if (resolved == null) return;
        // Removal waits until after the loop, because the dictionary cannot change while it is
        // being enumerated.
        foreach (long edgeId in resolved) { _nests.Remove(edgeId); SetClearing(edgeId, false); }
    }

    void SetClearing(long edgeId, bool clearing)
    {
        // HashSet Add and Remove report whether anything changed, so repeated calls send nothing.
        bool changed = clearing ? _clearing.Add(edgeId) : _clearing.Remove(edgeId);
        if (!changed) return;
        Rpc(MethodName.ClearingChangedRpc, edgeId, clearing);
        ClearingChanged?.Invoke();
    }

    public override void _Process(double delta)
    {
        if (!IsAuthority) return;
        _chamberCheckIn -= delta;
        if (_chamberCheckIn <= 0)
        {
            // Chambers are checked every 0.25 s, regardless of frame rate.
            _chamberCheckIn = 0.25;
            TickChambers();
        }
        if (_contractFights.Count > 0)
        {
            _contractCheckIn -= delta;
            if (_contractCheckIn <= 0)
            {
                // The whole time since the last check is passed on, overshoot included.
                CheckContracts(1.0 - _contractCheckIn);
                _contractCheckIn = 1.0;
            }
        }
        // The nest timer counts down only while a nest or fight exists, and nests and wardens
        // share the same one-second check.
        if (_nests.Count == 0 && _fights.Count == 0) return;
        _nestCheckIn -= delta;
        if (_nestCheckIn <= 0)
        {
            _nestCheckIn = 1.0;
            CheckNests();
            CheckWardens();
        }
    }

    public bool ServerWalk(MonolithId from, MonolithId to, Vector3 standingAt, long peer)
    {
        if (!IsAuthority) return false;
        RootNode node = default;
        RootNetwork? network = Network;
        // The peer must stand at the start node, the walk must be allowed, and the bag's total
        // weight must not exceed WalkWeightShare of its carry limit.
        bool ok = network != null
            && network.TryGetNode(to, out node)
            && TryFindNear(StandingOf(peer, standingAt), out RootNode at) && at.Id == from
            && CanWalk(from, to)
            && BagOf(peer) is { } bag && bag.TotalWeight <= bag.CarryLimit * WalkWeightShare;
        if (!ok) { Refuse(peer, RootRequest.Walk, to.Packed); return false; }
        Session.ServerTeleport(peer, Arrival(node));
        // Peer 1 is the host, so its completion is raised locally; other peers are told by RPC.
        if (peer == 1) WalkCompleted?.Invoke();
        else RpcId(peer, MethodName.WalkDone);
        return true;
    }

    static Vector3 Arrival(RootNode node)
    {
        // Land 2 m off a deep node, 12.8 m off any other.
        float distance = node.IsDeep ? 2f : 12.8f;
        float x = (float)(node.Position.X + distance);
        float z = (float)node.Position.Z;
        // Without a world runtime, the node's own height stands in for the ground.
        float ground = WorldRuntime.Current is { } world ? world.HeightAt(x, z) : (float)node.Position.Y;
        // The arrival point is 1 m above the ground at the offset spot, due +X from the node.
        return new Vector3(x, ground + 1f, z);
    }

    void Refuse(long peer, RootRequest what, long id)
    {
        // Refusals for the host are raised as a local event instead of an RPC.
        if (peer == 1) RequestRefused?.Invoke(what, id);
        else RpcId(peer, MethodName.Refused, (int)what, id);
    }

    /// <summary>Runs once, on the host.</summary>
    public void Load()
    {
        // The _started flag makes a second call do nothing.
        if (_started || !IsAuthority) return;
        _started = true;

        // The store's directory is the override when set, and otherwise the per-world folder for
        // the session's preset and seed.
        _store = RootStore.LoadFrom(OverrideStoreDirectory ?? (Session != null ? UserPaths.World(Session.WorldPresetId, Session.WorldSeed) : string.Empty));
        // Stored attunement times are kept as they were saved, not re-stamped.
        foreach ((long packed, double at) in _store.Attuned) _attuned[packed] = at;
        _open.UnionWith(_store.Open);
        _rooted.UnionWith(_store.Rooted);
        _unlocked.UnionWith(_store.Unlocked);
        _bossDoorsUnlocked.UnionWith(_store.BossDoorsUnlocked);
        _stocked.UnionWith(_store.Stocked);
        foreach ((long door, int rounds) in _store.ContractRounds) _contractRounds[door] = rounds;
        // An unknown ending reads as none.
        Ending = Enum.IsDefined((RootEnding)_store.Ending) ? (RootEnding)_store.Ending : RootEnding.None;
        // A size the build does not have is another build's container: refused whole, never padded, never reshaped.
        if (_store.Cache.Count == CacheSlots) Cache.ApplyArray(_store.Cache);

        // An active surge does not outlive the process: it reloads as pending. Survived never regresses.
        _surge = _store.Surge switch { (int)SurgeState.Survived => SurgeState.Survived, >= (int)SurgeState.Pending => SurgeState.Pending, _ => SurgeState.Idle };

        // Reconciling runs after every container is loaded, so it sees the full saved state.
        ReconcilePassages();

        if (_attuned.Count > 0 || _open.Count > 0)
            GD.Print($"[roots] {_attuned.Count} node(s) attuned, {_open.Count} passage(s) open");
    }

    /// <summary>
    /// Brings the persisted containers into agreement: a rooted gate's passage is open
    /// and its landing attuned, and a whole network is at least pending.
    /// </summary>
    internal void ReconcilePassages()
    {
        // If Network is not set yet, this waits synchronously on the pending build.
        RootNetwork? network = Network ?? _build?.GetAwaiter().GetResult();
        if (network == null) return;

        bool changed = false;
        double now = TimeManager.Instance?.TotalInGameSeconds ?? 0;

        foreach (RootPassage p in network.Passages)
        {
            if (_rooted.Contains(p.Gate.Packed))
            {
                // Rooting a gate forces its passage open.
                if (_open.Add(p.EdgeId)) changed = true;
                // TryAdd keeps an existing attunement time and stamps only landings that were not
                // attuned.
                if (_attuned.TryAdd(p.Landing.Packed, now)) changed = true;
            }
        }

        // Unlike CheckWhole, this promotion to Pending sends no chat message.
        if (_surge == SurgeState.Idle && network.Nodes.Count >= 3 && IsWhole(network))
        {
            _surge = SurgeState.Pending;
            changed = true;
        }

        // The store is rewritten only when reconciling actually changed something.
        if (changed) Persist();
    }

    /// <summary>
    /// These helpers change the sets directly, without persisting, broadcasting or raising events.
    /// </summary>
    internal void TestAttune(MonolithId id) => _attuned[id.Packed] = 0;
    internal void TestOpen(long edgeId) => _open.Add(edgeId);
    internal void TestCheckWhole() => CheckWhole();

    public void Save()
    {
        // Save can run before Load; it then creates the store from the same directory rule, and
        // saves nothing when there is no directory.
        if (_store == null)
        {
            string dir = OverrideStoreDirectory ?? (Session != null ? UserPaths.World(Session.WorldPresetId, Session.WorldSeed) : string.Empty);
            if (string.IsNullOrEmpty(dir)) return;
            _store = RootStore.LoadFrom(dir);
        }
        // The store is refreshed with the current state before it is written.
        _store.Capture(_attuned, _open, PersistedSurge, Cache.ToArray(), _rooted, (int)Ending, _unlocked, _contractRounds, _stocked, _bossDoorsUnlocked);
        _store.Save();
    }

    /// <summary>
    /// Sends the current state to a peer, so a peer that joins after the host has
    /// already attuned is told.
    /// </summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;
        SendConvergenceTo(peerId);
        SendContractsTo(peerId);
        // An empty cache is not sent.
        if (Cache.UsedSlots > 0) RpcId(peerId, MethodName.CacheContents, Cache.ToArray());
        if (_attuned.Count == 0 && _open.Count == 0) return;

        // Parallel arrays carry the dictionary, and index i pairs each packed id with its time.
        var packed = new long[_attuned.Count];
        var at = new double[_attuned.Count];
        int i = 0;
        foreach ((long p, double t) in _attuned) { packed[i] = p; at[i] = t; i++; }
        var open = new long[_open.Count];
        _open.CopyTo(open);
        RpcId(peerId, MethodName.LedgerReplay, packed, at, open, (int)_surge);
    }

    /// <summary>
    /// The sender id comes from the multiplayer API rather than from the arguments, and the host
    /// checks the request again.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDeposit(int slot, int count, long atPacked, Vector3 from) =>
        ServerDeposit(slot, count, new MonolithId(atPacked), from, Multiplayer.GetRemoteSenderId());

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ClearingChangedRpc(long edgeId, bool clearing)
    {
        // Calls from any peer other than the host are ignored.
        if (!FromHost()) return;
        bool changed = clearing ? _clearing.Add(edgeId) : _clearing.Remove(edgeId);
        if (changed) ClearingChanged?.Invoke();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitWithdraw(int slot, int count, long atPacked, Vector3 from) =>
        ServerWithdraw(slot, count, new MonolithId(atPacked), from, Multiplayer.GetRemoteSenderId());

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void CacheContents(Godot.Collections.Array slots)
    {
        // An array of the wrong size is ignored whole, matching how Load treats the cache.
        if (!FromHost() || slots.Count != CacheSlots) return;
        Cache.ApplyArray(slots);
        CacheChanged?.Invoke();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitAttune(long packed, Vector3 from)
        => ServerAttune(new MonolithId(packed), from, Multiplayer.GetRemoteSenderId());

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitRestore(long edgeId, long atPacked, Vector3 from)
        => ServerRestore(edgeId, new MonolithId(atPacked), from, Multiplayer.GetRemoteSenderId());

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitWalk(long fromPacked, long toPacked, Vector3 standingAt)
        => ServerWalk(new MonolithId(fromPacked), new MonolithId(toPacked), standingAt, Multiplayer.GetRemoteSenderId());

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void NodeAttuned(long packed, double at, long byPeer)
    {
        if (!FromHost()) return;
        // The host's timestamp overwrites any local one.
        _attuned[packed] = at;
        Attuned?.Invoke(new MonolithId(packed), byPeer, true);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PassageOpenedRpc(long edgeId, long byPeer)
    {
        if (!FromHost()) return;
        _open.Add(edgeId);
        PassageOpened?.Invoke(edgeId, byPeer, true);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void WalkDone() { if (FromHost()) WalkCompleted?.Invoke(); }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Refused(int what, long id)
    {
        if (FromHost() && Enum.IsDefined((RootRequest)what)) RequestRefused?.Invoke((RootRequest)what, id);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void LedgerReplay(long[] packed, double[] at, long[] open, int surge)
    {
        if (!FromHost()) return;
        // The loop stops at the shorter of the two arrays, so uneven arrays cannot index past
        // either end.
        for (int i = 0; i < packed.Length && i < at.Length; i++)
        {
            _attuned[packed[i]] = at[i];
            // Replayed entries carry peer 0 and a false flag, which sets them apart from live
            // changes.
            Attuned?.Invoke(new MonolithId(packed[i]), 0, false);
        }
        foreach (long e in open) { _open.Add(e); PassageOpened?.Invoke(e, 0, false); }
        // Unknown surge values are ignored, and the event fires only on a real change.
        if (Enum.IsDefined((SurgeState)surge) && (SurgeState)surge != _surge)
        {
            _surge = (SurgeState)surge;
            SurgeChanged?.Invoke(_surge);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SurgeChangedRpc(int state)
    {
        if (FromHost() && Enum.IsDefined((SurgeState)state))
        {
            _surge = (SurgeState)state;
            SurgeChanged?.Invoke(_surge);
        }
    }

    /// <summary>
    /// In Godot's multiplayer the server is always peer 1.
    /// </summary>
    bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;
}
