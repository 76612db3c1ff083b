using System;
using Godot;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// M20 authority: attunement, passages, convergence.
///
/// The node set for a world is built from its terrain; clients hold their own copy. The host keeps
/// the authoritative ledger — attuned nodes, open passages, rooted nodes, the Surge and the ending —
/// saves it, and replays it to joiners. A refusal names the request rather than doing something
/// surprising, and only the peer who asked hears it.
///
/// Who may act at a node is decided by where the host believes the peer is standing, not by the
/// position the client claims.
/// </summary>
public sealed partial class RootField : Node
{
    public static RootField? Current { get; private set; }

    /// <summary>How long a Warden fight may last, and how many times a zombie's health the Warden has.</summary>
    const double WardenPatience = 900; public const float WardenToughness = 12;

    const double NestPatience = 600;

    /// <summary>Spawn ring radius around a node, in metres.</summary>
    public const float AttuneReach = 15.8f;

    /// <summary>Share of the carry limit a walker may carry.</summary>
    public const float WalkWeightShare = 0.75f;

    public const int CacheSlots = 48;

    public required GameSession Session { get; init; }

    /// <summary>Node names match by path when clients receive an instance's RPCs — same as BaseField.</summary>
    public const string NodeName = "Roots";

    public bool IsAuthority => Session.IsAuthority;

    /// <summary>A node has been attuned; the bool is false when it is only a replay.</summary>
    public event Action<MonolithId, long, bool>? Attuned;
    public event Action<long, long, bool>? PassageOpened;
    public event Action<MonolithId, long, bool>? NodeRooted;
    public event Action<RootEnding>? EndingChanged;
    public event Action? WardenChanged;
    public event Action? WalkCompleted;

    /// PERMANENT ACCESS LEDGER — every rooted node, keyed by node id, restored from disk and
    /// replayed to joiners.
    readonly HashSet<long> _rooted = new();

    readonly HashSet<long> _warding = new();

    /// One pending fight per node — present from the Answer until its Warden falls or the
    /// patience runs out.
    sealed record WardenFight(long Peer, double StartedAt, AnimalRecord Warden, List<AnimalRecord> Pack);

    readonly Dictionary<long, WardenFight> _fights = new();

    /// One pending nest per infested passage — present until its mobs are gone or the patience runs out.
    sealed record Nest(long Peer, double StartedAt, List<AnimalRecord> Mobs);

    readonly Dictionary<long, Nest> _nests = new();
    readonly HashSet<long> _clearing = new();
    double _nestCheckIn;

    SurgeState _surge;
    RootStore? _store;
    bool _started;

    public int RootedCount => _rooted.Count;
    public bool IsRooted(MonolithId id) => _rooted.Contains(id.Packed);
    public bool IsWarded(MonolithId id) => _warding.Contains(id.Packed);

    /// THE VICTORY OBSERVABLE: a network of at least three nodes, every one of them rooted. This is
    /// what allows an ending to be chosen.
    public bool IsAllRooted() => Network is { Nodes.Count: >= 3 } n
        && n.Nodes.All(node => IsRooted(node.Id));

    /// <summary>World clock factor: how fast it gets dark. 1.0 = standard.</summary>
    public float WorldNightFactor => Ending switch
    {
        RootEnding.Wake => 0.5f,   // the stars return, slowly
        RootEnding.Sever => 1.3f,  // the dark is colder sooner
        _ => 1.0f,
    };

    /// <summary>Sanity-drain multiplier, same idiom as <see cref="WorldNightFactor"/>: Wake halves
    /// it, every other ending leaves it standard.</summary>
    public float SanityDrainFactor => Ending switch
    {
        RootEnding.Wake => 0.5f,
        _ => 1.0f,
    };

    /// <summary>Client calls when standing at node <paramref name="at"/>. Host does the check.</summary>
    public void RequestRoot(MonolithId at, Vector3 from)
    {
        if (IsAuthority) ServerRoot(at, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitRoot, at.Packed, from);
    }

    /// <summary>Client chooses an ending at node <paramref name="at"/> while standing at it.</summary>
    public void RequestEnding(RootEnding choice, MonolithId at, Vector3 from)
    {
        if (IsAuthority) ServerEnding(choice, at, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitEnding, (int)choice, at.Packed, from);
    }

    /// AUTHORITY: answer at an attuned, linked node once the Surge is survived. Costs one cell and
    /// wakes the node's Warden; the node is rooted when the Warden falls, not by this request.
    public bool ServerRoot(MonolithId at, Vector3 from, long peer)
    {
        if (!IsAuthority) return false;
        // Assigned by TryFindNear inside the condition; it is only read after the whole condition
        // passed.
        RootNode node = default!;
        // A rooted node — or one already contested — answers nothing.
        if (
            _surge == SurgeState.Survived
            && Ending == RootEnding.None
            && !IsRooted(at)
            && !_fights.ContainsKey(at.Packed)
            && IsAttuned(at)
            && Network is { } net
            && TryFindNear(StandingOf(peer, from), out node)
            && node.Id == at
            && net.Linked(at, IsOpen, IsAttuned).Count > 0
            && BagOf(peer) is { } bag
            && bag.ServerTake([(CellItem, 1)])
        ) // costs one resonance cell
        {
            // A failed spawn refunds the cell and refuses, rather than losing it for good.
            if (!SpawnWardenFight(node, peer))
            {
                BagOf(peer)?.ServerGive(new ItemStack(CellItem, 1));
                Refuse(peer, RootRequest.Root, at.Packed);
                return false;
            }
            return true;
        }

        Refuse(peer, RootRequest.Root, at.Packed);
        return false;
    }

    /// Wakes the node's Warden — a zombie with <see cref="WardenToughness"/> times its health — and
    /// a pack that grows with the nodes already rooted. False when nothing could be spawned.
    bool SpawnWardenFight(RootNode node, long peer)
    {
        if (AnimalField.Current is not { } field || WorldRuntime.Current is not { } world) return false;
        var standingAt = StandingOf(peer, node.Position);
        var rng = new RandomNumberGenerator();
        rng.Randomize();
        AnimalRecord? warden = null;
        var pack = new List<AnimalRecord>();
        // Pack size grows by one per rooted node, capped at seven: with none rooted the pack is
        // three, with four or more it is seven.
        int packSize = Mathf.Min(7, 3 + _rooted.Count);
        // Attempts are capped at five per wanted spawn; with a pack of three that is twenty tries
        // for the Warden and its pack together.
        for (int attempt = 0; attempt < (packSize + 1) * 5 && (warden is null || pack.Count < packSize); attempt++)
        {
            float angle = rng.RandfRange(0f, Mathf.Tau);
            // Spawns land in a ring just outside the attune radius, between about 17.8 and 29.8
            // metres from the node.
            float distance = rng.RandfRange(AttuneReach + 2f, AttuneReach + 14f);
            float x = node.Position.X + Mathf.Cos(angle) * distance;
            float z = node.Position.Z + Mathf.Sin(angle) * distance;
            float y = world.HeightAt(x, z);
            // Ground below height 1 is skipped, so a spawn is never placed there.
            if (y < 1f) continue;
            var at = new Vector3(x, y, z);
            // Heading points from the peer's standing spot towards the spawn point.
            float heading = Mathf.Atan2(at.X - standingAt.X, at.Z - standingAt.Z);
            if (!field.ServerSpawn("zombie", at, heading, out var record) || record is null) continue;
            AnimalBrain.OnLured(record, Quarry.Player(peer), standingAt, 120);
            // The first spawn that succeeds becomes the Warden; every later one joins the pack.
            if (warden is null) { warden = record; record.Health = record.Species.MaxHealth * WardenToughness; }
            else pack.Add(record);
        }

        // Only a missing Warden fails the fight; a partial or empty pack is still a valid fight.
        if (warden is null) return false;
        _fights[node.Id.Packed] = new(peer, TimeManager.Instance?.TotalInGameSeconds ?? 0, warden, pack);
        SetWarding(node.Id.Packed, true);
        Session.SendChat("The ground answers. Something very old has stood up under the node, and it is not alone.");
        GD.Print($"[roots] Warden woken at {node.Id} by peer {peer} with a pack of {pack.Count}");
        return true;
    }

    void CheckWardens()
    {
        if (_fights.Count == 0 || AnimalField.Current is not { } field) return;
        double now = TimeManager.Instance?.TotalInGameSeconds ?? 0;
        List<long>? settled = null;
        foreach (var (node, fight) in _fights)
        {
            // A Warden that has left the animal list counts as fallen, so it roots the node just
            // like a kill.
            if (fight.Warden.IsDead || !field.Animals.Contains(fight.Warden))
            {
                (settled ??= new()).Add(node);
                SetRooted(node, fight.Peer);
            }
            else if (now - fight.StartedAt > WardenPatience)
            {
                // A stalemate ends: the fight is dropped, the party gets a message, and the node
                // stays unrooted.
                (settled ??= new()).Add(node);
                Session.SendChat("The Warden sinks back into the rock. It is not finished with you.");
            }
        }
        // Entries are removed after the loop, because the dictionary cannot change while it is
        // being enumerated.
        if (settled is null) return;
        foreach (var node in settled)
        {
            _fights.Remove(node);
            SetWarding(node, false);
        }
    }

    /// <summary>
    /// PERMANENCE: the node is rooted for good; the chat says whether it was the last one.
    /// </summary>
    void SetRooted(long node, long peer)
    {
        // Recorded and saved before the broadcast, so the ledger on disk never lags what peers
        // were told.
        _rooted.Add(node);
        Persist();
        Rpc(MethodName.NodeRootedRpc, node, peer);
        NodeRooted?.Invoke(new(node), peer, true);
        Session.SendChat(IsAllRooted()
            ? "The last Warden falls. Every node is rooted. The First Spire is calling."
            : "The Warden falls. The node is rooted, and its ground will hold.");
    }

    void SetWarding(long node, bool warding)
    {
        // HashSet Add or Remove returns false when nothing changed, so a repeat call sends no RPC
        // and raises no event.
        if (warding ? _warding.Add(node) : _warding.Remove(node))
        {
            Rpc(MethodName.WardingChangedRpc, node, warding);
            WardenChanged?.Invoke();
        }
    }

    /// <summary>
    /// AUTHORITY: choose the ending once every node is rooted (IsAllRooted), standing at an
    /// attuned node. One choice per world.
    /// </summary>
    public bool ServerEnding(RootEnding choice, MonolithId at, Vector3 from, long peer)
    {
        if (!IsAuthority) return false;
        // Enum.IsDefined turns away out-of-range values cast from the wire; None is no choice; an
        // ending already set blocks a second one.
        if (choice == RootEnding.None
            || !Enum.IsDefined(choice)
            || Ending != RootEnding.None
            || !IsAllRooted()
            || !AtAwakeNode(StandingOf(peer, from), at))
        {
            Refuse(peer, RootRequest.Ending, at.Packed);
            return false;
        }

        SetEnding(choice);
        Session.SendChat(choice switch
        {
            RootEnding.Wake => "The lattice lets go. Across the archipelago, the Fog begins to thin.",
            RootEnding.Hold => "The Root closes round the Fog and holds it. The ground around every node is a wall.",
            _ => "The Root is cut. The spires go quiet. The world is its own again, and it is not kind.",
        });
        return true;
    }

    void SetEnding(RootEnding ending)
    {
        Ending = ending;
        Persist();
        Rpc(MethodName.EndingChangedRpc, (int)ending);
        EndingChanged?.Invoke(ending);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitRoot(long atPacked, Vector3 from)
    {
        if (IsAuthority) ServerRoot(new(atPacked), from, Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitEnding(int choice, long atPacked, Vector3 from)
    {
        // Undefined values are dropped here without a refusal; ServerEnding checks the value again
        // for host-local calls.
        if (IsAuthority && Enum.IsDefined((RootEnding)choice))
            ServerEnding((RootEnding)choice, new(atPacked), from, Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void NodeRootedRpc(long node, long byPeer)
    {
        // Every state RPC is AnyPeer, so each receiver accepts it only when the sender is the
        // host, peer 1.
        if (!FromHost()) return;
        _rooted.Add(node);
        NodeRooted?.Invoke(new(node), byPeer, true);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void WardingChangedRpc(long node, bool warding)
    {
        if (!FromHost()) return;
        if (warding ? _warding.Add(node) : _warding.Remove(node)) WardenChanged?.Invoke();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void EndingChangedRpc(int ending)
    {
        if (!FromHost() || !Enum.IsDefined((RootEnding)ending)) return;
        Ending = (RootEnding)ending;
        EndingChanged?.Invoke(Ending);
    }

    void SendConvergenceTo(long peerId)
    {
        // A fresh world with nothing rooted and no ending sends no replay.
        if (_rooted.Count == 0 && Ending == RootEnding.None) return;
        RpcId(peerId, MethodName.ConvergenceReplay, _rooted.ToArray(), (int)Ending);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ConvergenceReplay(long[] rooted, int ending)
    {
        if (!FromHost()) return;
        foreach (var node in rooted)
        {
            _rooted.Add(node);
            // Replayed nodes carry peer 0 and false, so listeners can tell a replay apart from a
            // live rooting.
            NodeRooted?.Invoke(new(node), 0, false);
        }
        // The ending is applied only when it is defined and differs from the local one, so a
        // replay raises no duplicate event.
        if (Enum.IsDefined((RootEnding)ending) && ending != (int)Ending)
        {
            Ending = (RootEnding)ending;
            EndingChanged?.Invoke(Ending);
        }
    }

    /// <summary>The item that attuning a node and answering at it each cost.</summary>
    public const string CellItem = "resonance_cell";

    readonly Dictionary<long, double> _attuned = new();
    readonly HashSet<long> _open = new();

    public SurgeState Surge => _surge;
    /// <summary>
    /// An active Surge is saved as Pending, so a world reloaded during the Surge must begin it
    /// again rather than resume half-way.
    /// </summary>
    int PersistedSurge => _surge == SurgeState.Active ? (int)SurgeState.Pending : (int)_surge;
    /// <summary>The shared cache at the roots, saved with the ledger and synced to every peer.</summary>
    public Inventory Cache { get; } = new(CacheSlots, "root_cache");

    public event Action<SurgeState>? SurgeChanged;
    public event Action? CacheChanged;
    public int AttunedCount => _attuned.Count;
    public int OpenCount => _open.Count;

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

    public bool IsAttuned(MonolithId id) => _attuned.ContainsKey(id.Packed);
    public bool IsOpen(long edgeId) => _open.Contains(edgeId);

    Task<RootNetwork>? _build;
    TerrainField? _networkFor;

    /// <summary>The node network for the current terrain, built off the main thread; null until it
    /// is ready. A new terrain starts a new build, so a peer who just walked to a new world never
    /// answers with the last world's geometry.</summary>
    public RootNetwork? Network
    {
        get
        {
            if (WorldRuntime.Current is not { } runtime) return null;
            // A build is keyed on the terrain object itself, so a new field always starts a fresh
            // build even if the old one has not finished.
            if (!ReferenceEquals(_networkFor, runtime.Field))
            {
                var field = runtime.Field;
                _networkFor = field;
                _build = Task.Run(() => RootNetwork.Build(field));
            }
            // Null while the build runs or if it faulted; every caller treats a null network as a
            // refusal or as "no hold".
            return _build is { IsCompletedSuccessfully: true } task ? task.Result : null;
        }
    }

    /// <summary>Host-side: which node, if any, the host-known position <paramref name="at"/> means.</summary>
    public bool TryFindNear(Vector3 at, out RootNode found)
    {
        found = default!;
        if (Network is not { } network) return false;
        float best = float.MaxValue;
        foreach (var node in network.Nodes)
        {
            float dx = node.Position.X - at.X, dz = node.Position.Z - at.Z, d2 = dx * dx + dz * dz;
            // Distance is measured flat on X and Z; each node has its own reach, and the nearest
            // node in reach wins.
            if (d2 <= node.Reach * node.Reach && d2 < best) { best = d2; found = node; }
        }
        // When no node is in reach, best stays at MaxValue and found keeps its default.
        return best < float.MaxValue;
    }

    /// <summary>Local queries (client movement): soft pull, no authority.</summary>
    public const float HeldRadius = 150f;
    const float HeldFactorBefore = 0.35f, HeldFactorAfter = 0.2f;

    public float HeldFactor(Vector3 at)
    {
        // With no open passage no node can be linked, so movement is free and the loop is skipped.
        if (Network is not { } network || _open.Count == 0) return 1f;
        return HeldFactorOf(network, IsOpen, IsAttuned, _surge == SurgeState.Survived, at, IsRooted, Ending);
    }

    public RootEnding Ending { get; private set; }

    /// <summary>
    /// How much movement is held near linked, attuned nodes: 1 is free, lower is slower. A survived
    /// Surge widens and tightens the hold; rooted nodes reach further and hold tighter; Hold doubles
    /// the reach and holds hardest; Sever lets go entirely.
    /// </summary>
    public static float HeldFactorOf(RootNetwork network, Func<long, bool> isOpen,
        Func<MonolithId, bool> isAttuned, bool survived, Vector3 at,
        Func<MonolithId, bool>? isRooted = null, RootEnding ending = RootEnding.None)
    {
        // Sever lets go of movement everywhere, before any node is looked at.
        if (ending == RootEnding.Sever) return 1f;
        float radius = survived ? 225f : HeldRadius;
        float target = survived ? HeldFactorAfter : HeldFactorBefore;
        float factor = 1f;
        foreach (var node in network.Nodes)
        {
            // Only attuned nodes with at least one open link hold movement.
            if (!isAttuned(node.Id) || network.Linked(node.Id, isOpen, isAttuned).Count == 0) continue;
            // Range example: a rooted node after the Surge under Hold gives 225 × 1.5 × 2 = 675
            // metres.
            float range = radius * (isRooted?.Invoke(node.Id) == true ? 1.5f : 1f)
                * (ending == RootEnding.Hold ? 2f : 1f);
            float tightest = ending == RootEnding.Hold ? 0.1f
                : isRooted?.Invoke(node.Id) == true ? 0.15f
                : target;
            float dx = node.Position.X - at.X, dz = node.Position.Z - at.Z;
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            // Full hold inside 60% of the range, easing smoothly to none at the range; with range
            // 150 that is 90 to 150 metres.
            float near = 1f - Mathf.SmoothStep(range * 0.6f, range, distance);
            // Where the holds of several nodes overlap, the strongest one applies.
            factor = Mathf.Min(factor, Mathf.Lerp(1f, tightest, near));
        }
        return factor;
    }

    /// <summary>CONNECTED ≠ ATTUNED: every node in the net must be attuned, and all of them must be
    /// linked from the first node through open passages — one disjoint node, no completion.</summary>
    public bool IsWhole() => Network is { Nodes: { Count: >= 3 } nodes } network
        && nodes.All(n => IsAttuned(n.Id))
        && network.Linked(nodes[0].Id, IsOpen, IsAttuned).Count == nodes.Count - 1;

    /// Host-side whole check: once the network is whole, the Surge becomes pending.
    void CheckWhole()
    {
        // Only an Idle Surge becomes Pending, so the network completing again later changes
        // nothing.
        if (_surge != SurgeState.Idle || !IsWhole()) return;
        SetSurge(SurgeState.Pending);
        Session.SendChat("Every node is awake. The whole network hums as one. Tonight it will be heard.");
    }

    /// Host-side surge start: pending becomes active.
    public bool ServerBeginSurge()
    {
        if (!IsAuthority || _surge != SurgeState.Pending) return false;
        SetSurge(SurgeState.Active);
        return true;
    }

    /// Host-side surge survival: active becomes survived.
    public void ServerSurgeSurvived()
    {
        if (!IsAuthority || _surge != SurgeState.Active) return;
        SetSurge(SurgeState.Survived);
        Session.SendChat("The network settles. The ground around every node is held, and it will stay held.");
    }

    void SetSurge(SurgeState state)
    {
        _surge = state;
        // Persist only updates the store in memory; the file is written by Save.
        Persist();
        Rpc(MethodName.SurgeChangedRpc, (int)state);
        SurgeChanged?.Invoke(state);
    }

    /// Whether a walk from one node to another is possible: linked through open passages between
    /// attuned nodes, and never after Sever.
    public bool CanWalk(MonolithId from, MonolithId to) =>
        Ending != RootEnding.Sever && Network is { } net && net.Linked(from, IsOpen, IsAttuned).Contains(to);

    /// <summary>
    /// Ask to attune node <paramref name="id"/> while standing at it. The host checks the position
    /// and takes the cell.
    /// </summary>
    public void RequestAttune(MonolithId id, Vector3 from)
    {
        if (IsAuthority) ServerAttune(id, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitAttune, id.Packed, from);
    }

    /// <summary>Submit to reopen passage <paramref name="edgeId"/> that touches <paramref name="at"/>.</summary>
    public void RequestRestore(long edgeId, MonolithId at, Vector3 from)
    {
        if (IsAuthority) ServerRestore(edgeId, at, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitRestore, edgeId, at.Packed, from);
    }

    /// <summary>Submit to walk (teleport) from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public void RequestWalk(MonolithId from, MonolithId to, Vector3 standingAt)
    {
        if (IsAuthority) ServerWalk(from, to, standingAt, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitWalk, from.Packed, to.Packed, standingAt);
    }

    /// <summary>Submit to put a stack from the bag into the cache while standing at <paramref name="at"/>.</summary>
    public void RequestDeposit(int slot, int count, MonolithId at, Vector3 from)
    {
        if (IsAuthority) ServerDeposit(slot, count, at, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitDeposit, slot, count, at.Packed, from);
    }

    /// <summary>Submit to take a stack out of the cache while standing at <paramref name="at"/>.</summary>
    public void RequestWithdraw(int slot, int count, MonolithId at, Vector3 from)
    {
        if (IsAuthority) ServerWithdraw(slot, count, at, from, NetworkService.Instance.LocalPeerId);
        else RpcId(1, MethodName.SubmitWithdraw, slot, count, at.Packed, from);
    }

    PlayerInventory? BagOf(long peer)
    {
        if (!Session.Bodies.TryGetValue(peer, out var body) || !GodotObject.IsInstanceValid(body)) return null;
        return body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
    }

    /// <summary>
    /// Where the host believes this peer is standing. A client MAY describe the situation — which
    /// slot, which count, which node — but it may not say where it is, because that description is
    /// the only thing standing between it and any node in the archipelago. The claimed position is
    /// used only when the host has no body for the peer.
    /// </summary>
    Vector3 StandingOf(long peer, Vector3 claimed) =>
        Session.Bodies.TryGetValue(peer, out var body) && GodotObject.IsInstanceValid(body)
            ? body.GlobalPosition : claimed;

    /// <summary>
    /// Whether a peer at <paramref name="from"/> is standing at the attuned node <paramref name="at"/>.
    /// </summary>
    bool AtAwakeNode(Vector3 from, MonolithId at) =>
        TryFindNear(from, out var node) && node.Id == at && IsAttuned(at);

    /// <summary>AUTHORITY: put a stack in the shared cache.</summary>
    public void ServerDeposit(int slot, int count, MonolithId at, Vector3 from, long peer)
    {
        if (!IsAuthority
            || BagOf(peer) is not { } bag
            || !AtAwakeNode(StandingOf(peer, from), at)) return;
        // The stack is taken from the bag first; any part the cache cannot hold is handed back
        // below.
        if (bag.ServerTakeSlot(slot, count) is not { } taken) return;
        // Whatever cannot fit goes back to the bag, after the cache state has been saved and
        // broadcast.
        int left = Cache.Add(taken, 0, int.MaxValue);
        Persist();
        BroadcastCache();
        if (left > 0) bag.ServerGive(taken);
    }

    /// <summary>AUTHORITY: take a stack out of the shared cache.</summary>
    public void ServerWithdraw(int slot, int count, MonolithId at, Vector3 from, long peer)
    {
        if (!IsAuthority || BagOf(peer) is not { } bag) return;
        if (!AtAwakeNode(StandingOf(peer, from), at)) return;
        if (Cache[slot] is not { } stack) return;
        // At least 1, and never more than the stack holds or the bag has room for.
        int take = Mathf.Min(Mathf.Max(1, count), Mathf.Min(stack.Count, bag.Main.RoomFor(stack)));
        if (take <= 0) { bag.Notify("Your bag is full."); return; }
        if (stack.Take(take) is not { } taken) return;
        // The slot is written back so the smaller stack is stored in the cache.
        Cache[slot] = stack;
        Persist();
        BroadcastCache();
        bag.ServerGive(taken);
    }

    /// <summary>Cache contents sync down. Strict size, replace, never clear-and-add.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void CacheContents(Godot.Collections.Array slots)
    {
        // Payloads of any other size are ignored, so the cache is always replaced whole and never
        // partly cleared.
        if (!FromHost() || slots.Count != CacheSlots) return;
        Cache.ApplyArray(slots);
        CacheChanged?.Invoke();
    }


    /// <summary>Client -> server: ask to attune. Host checks position and cell.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitAttune(long packed, Vector3 from)
    {
        if (IsAuthority) ServerAttune(new(packed), from, Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitRestore(long edgeId, long atPacked, Vector3 from)
    {
        if (IsAuthority) ServerRestore(edgeId, new(atPacked), from, Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitWalk(long fromPacked, long toPacked, Vector3 standingAt)
    {
        if (IsAuthority) ServerWalk(new(fromPacked), new(toPacked), standingAt, Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void NodeAttuned(long packed, double at, long byPeer)
    {
        if (!FromHost()) return;
        _attuned[packed] = at;
        Attuned?.Invoke(new(packed), byPeer, true);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void PassageOpenedRpc(long edgeId, long byPeer)
    {
        if (!FromHost()) return;
        _open.Add(edgeId);
        PassageOpened?.Invoke(edgeId, byPeer, true);
    }

    /// <summary>
    /// The host has moved this peer to the node it asked for.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void WalkDone()
    {
        if (!FromHost()) return;
        WalkCompleted?.Invoke();
    }

    /// <summary>A request the host would not carry out. A refusal says which request, and never by silence.</summary>
    public event Action<RootRequest, long>? RequestRefused;

    /// <summary>
    /// A request the host did not carry out. TARGETED, never a broadcast — only the peer who
    /// asked may hear that their own request failed.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void Refused(int what, long id)
    {
        if (!FromHost() || !Enum.IsDefined((RootRequest)what)) return;
        RequestRefused?.Invoke((RootRequest)what, id);
    }

    void Refuse(long peer, RootRequest what, long id)
    {
        // The host is peer 1, so its own refusals go straight to the event instead of an RPC.
        if (peer == 1) { RequestRefused?.Invoke(what, id); return; }
        RpcId(peer, MethodName.Refused, (int)what, id);
    }

    /// <summary>Host LOAD: the ledger from disk, once.</summary>
    public void Load()
    {
        // Runs only once, and only on the host; a second call does nothing.
        if (_started || !IsAuthority) return;
        _started = true;
        _store = RootStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach (var (k, at) in _store.Attuned) _attuned[k] = at;
        _open.UnionWith(_store.Open);
        _rooted.UnionWith(_store.Rooted);
        Ending = Enum.IsDefined((RootEnding)_store.Ending) ? (RootEnding)_store.Ending : RootEnding.None;
        // A saved cache of the wrong size is ignored and the cache stays as it is.
        if (_store.Cache.Count == CacheSlots) Cache.ApplyArray(_store.Cache);
        // The saved surge maps 3 to Survived, anything below 1 to Idle, and every other value to
        // Pending, so a world saved mid-Surge reloads waiting for it to start again.
        _surge = _store.Surge switch { 3 => SurgeState.Survived, < 1 => SurgeState.Idle, _ => SurgeState.Pending };
        if (_attuned.Count > 0 || _open.Count > 0)
            GD.Print($"[roots] {_attuned.Count} node(s) attuned, {_open.Count} passage(s) open");
    }

    public void Save()
    {
        if (_store is null) return;
        _store.Capture(_attuned, _open, PersistedSurge, Cache.ToArray(), _rooted, (int)Ending);
        _store.Save();
    }

    /// <summary>New peer joining: send the ground truth.</summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;
        SendConvergenceTo(peerId);
        if (Cache.UsedSlots > 0) RpcId(peerId, MethodName.CacheContents, Cache.ToArray());
        // Convergence and cache go first; this return only skips the attunement ledger when it is
        // empty.
        if (_attuned.Count == 0 && _open.Count == 0) return;
        var packed = new long[_attuned.Count];
        var at = new double[_attuned.Count];
        int i = 0;
        // The keys and times go out in two parallel arrays, written in the same order.
        foreach (var (k, t) in _attuned) { packed[i] = k; at[i] = t; i++; }
        var open = new long[_open.Count];
        _open.CopyTo(open);
        RpcId(peerId, MethodName.LedgerReplay, packed, at, open, (int)_surge);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitDeposit(int slot, int count, long atPacked, Vector3 from)
    {
        if (IsAuthority) ServerDeposit(slot, count, new(atPacked), from, Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SubmitWithdraw(int slot, int count, long atPacked, Vector3 from)
    {
        if (IsAuthority) ServerWithdraw(slot, count, new(atPacked), from, Multiplayer.GetRemoteSenderId());
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SurgeChangedRpc(int state)
    {
        if (!FromHost() || !Enum.IsDefined((SurgeState)state)) return;
        _surge = (SurgeState)state;
        SurgeChanged?.Invoke(_surge);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void LedgerReplay(long[] packed, double[] at, long[] open, int surge)
    {
        if (!FromHost()) return;
        // Only index pairs present in both arrays are used, so arrays of unequal length cannot run
        // past the end.
        for (int i = 0; i < packed.Length && i < at.Length; i++)
        {
            _attuned[packed[i]] = at[i];
            Attuned?.Invoke(new(packed[i]), 0, false); // replay — who attuned it is not sent
        }
        foreach (var edgeId in open)
        {
            _open.Add(edgeId);
            PassageOpened?.Invoke(edgeId, 0, false);
        }
        if (Enum.IsDefined((SurgeState)surge) && surge != (int)_surge)
        {
            _surge = (SurgeState)surge;
            SurgeChanged?.Invoke(_surge);
        }
    }

    void BroadcastCache()
    {
        Rpc(MethodName.CacheContents, Cache.ToArray());
        CacheChanged?.Invoke();
    }

    void Persist()
    {
        _store?.Capture(_attuned, _open, PersistedSurge, Cache.ToArray(), _rooted, (int)Ending);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void ClearingChangedRpc(long edgeId, bool clearing)
    {
        if (!FromHost()) return;
        if (clearing ? _clearing.Add(edgeId) : _clearing.Remove(edgeId)) ClearingChanged?.Invoke();
    }

    /// <summary>AUTHORITY: walk (teleport) from the node the peer stands at to a linked node, if
    /// the bag is light enough.</summary>
    public bool ServerWalk(MonolithId from, MonolithId to, Vector3 standingAt, long peer)
    {
        if (!IsAuthority) return false;
        if (Network is not { } net
            || !net.TryGetNode(to, out var target)
            || !TryFindNear(StandingOf(peer, standingAt), out var here)
            || here.Id != from
            || !CanWalk(from, to)
            || BagOf(peer) is not { } bag
            || !(bag.TotalWeight <= bag.CarryLimit * WalkWeightShare))
        {
            Refuse(peer, RootRequest.Walk, to.Packed);
            return false;
        }

        // The host moves the body itself; the client only hears afterwards that the walk is done.
        Session.ServerTeleport(peer, Arrival(target));
        if (peer == 1) WalkCompleted?.Invoke();
        else RpcId(peer, MethodName.WalkDone);
        return true;
    }

    static Vector3 Arrival(RootNode node)
    {
        // Deep nodes place the arrival 2 metres east of the node, other nodes 12.8 metres east.
        float offset = node.IsDeep ? 2f : 12.8f;
        float x = node.Position.X + offset, z = node.Position.Z;
        float y = WorldRuntime.Current is { } world ? world.HeightAt(x, z) : node.Position.Y;
        // The arrival is one metre above the ground height there.
        return new Vector3(x, y + 1f, z);
    }

    /// <summary>AUTHORITY: attune a node the peer stands at, for one cell.</summary>
    public bool ServerAttune(MonolithId id, Vector3 from, long peer)
    {
        if (!IsAuthority) return false;
        if (IsAttuned(id)
            || !TryFindNear(StandingOf(peer, from), out var node)
            || node.Id != id
            || BagOf(peer) is not { } bag
            || !bag.ServerTake([(CellItem, 1)]))
        {
            Refuse(peer, RootRequest.Attune, id.Packed);
            return false;
        }

        double now = TimeManager.Instance?.TotalInGameSeconds ?? 0;
        _attuned[id.Packed] = now;
        Persist();
        GD.Print($"[roots] {id} attuned by peer {peer}");
        Rpc(MethodName.NodeAttuned, id.Packed, now, peer);
        Attuned?.Invoke(id, peer, true);
        // Each attunement may complete the network and make the Surge pending.
        CheckWhole();
        return true;
    }

    /// <summary>AUTHORITY: open a closed passage touching the attuned node the peer stands at —
    /// paid from the bag, or by clearing the nest in an infested passage.</summary>
    public bool ServerRestore(long edgeId, MonolithId at, Vector3 from, long peer)
    {
        if (!IsAuthority) return false;
        if (Network is not { } net
            || !net.TryGetEdge(edgeId, out var edge)
            || !edge.Touches(at)
            || IsOpen(edgeId)
            || !IsAttuned(at)
            || !TryFindNear(StandingOf(peer, from), out var node)
            || node.Id != at)
        {
            Refuse(peer, RootRequest.Restore, edgeId);
            return false;
        }

        // An infested passage is opened by clearing its nest, never by paying; it opens only when
        // the nest is cleared.
        if (edge.Blockage == Blockage.Infested) return StartClearing(edge, node, peer);

        if (BagOf(peer) is not { } bag
            || !bag.ServerTake(RootNetwork.CostOf(edge).Select(c => (c.ItemId, c.Count)).ToList()))
        {
            Refuse(peer, RootRequest.Restore, edgeId);
            return false;
        }

        OpenPassage(edgeId, peer);
        return true;
    }

    void OpenPassage(long edgeId, long peer)
    {
        _open.Add(edgeId);
        Persist();
        GD.Print($"[roots] passage {edgeId} opened by peer {peer}");
        Rpc(MethodName.PassageOpenedRpc, edgeId, peer);
        PassageOpened?.Invoke(edgeId, peer, true);
        CheckWhole();
    }

    public bool IsClearing(long edgeId) => _clearing.Contains(edgeId);

    public event Action? ClearingChanged;

    /// Wakes the nest in an infested passage; the passage opens once every mob in it is gone.
    bool StartClearing(RootEdge edge, RootNode node, long peer)
    {
        // One nest per passage; this returns false without a refusal, only a chat line.
        if (_nests.ContainsKey(edge.Id))
        {
            Session.SendChat("Something is already stirring in that passage.");
            return false;
        }
        if (AnimalField.Current is not { } field || WorldRuntime.Current is not { } world)
        {
            Refuse(peer, RootRequest.Restore, edge.Id);
            return false;
        }

        var standingAt = StandingOf(peer, node.Position);
        var mobs = new List<AnimalRecord>();
        int size = RootNetwork.NestSize(edge);
        var rng = new RandomNumberGenerator();
        rng.Randomize();
        // Up to four attempts per mob; spawns land 15.8 to 25.8 metres from the node.
        for (int attempt = 0; attempt < size * 4 && mobs.Count < size; attempt++)
        {
            float angle = rng.RandfRange(0f, Mathf.Tau);
            float distance = rng.RandfRange(AttuneReach, AttuneReach + 10f);
            float x = node.Position.X + Mathf.Cos(angle) * distance;
            float z = node.Position.Z + Mathf.Sin(angle) * distance;
            float y = world.HeightAt(x, z);
            if (y < 1f) continue;
            var at = new Vector3(x, y, z);
            float heading = Mathf.Atan2(at.X - standingAt.X, at.Z - standingAt.Z);
            if (!field.ServerSpawn("zombie", at, heading, out var record) || record is null) continue;
            mobs.Add(record);
            AnimalBrain.OnLured(record, Quarry.Player(peer), standingAt, 90);
        }

        if (mobs.Count == 0)
        {
            Refuse(peer, RootRequest.Restore, edge.Id);
            return false;
        }
        _nests[edge.Id] = new(peer, TimeManager.Instance?.TotalInGameSeconds ?? 0, mobs);
        SetClearing(edge.Id, true);
        Session.SendChat("The ground shudders. Something that was asleep in the passage has been woken.");
        GD.Print($"[roots] nest of {mobs.Count} woken in passage {edge.Id} by peer {peer}");
        return true;
    }

    void CheckNests()
    {
        if (_nests.Count == 0 || AnimalField.Current is not { } field) return;
        double now = TimeManager.Instance?.TotalInGameSeconds ?? 0;
        List<long>? settled = null;
        foreach (var (edgeId, nest) in _nests)
        {
            // An empty mob list would count as cleared, but StartClearing never records a nest
            // without mobs.
            bool cleared = nest.Mobs.All(mob => mob.IsDead || !field.Animals.Contains(mob));
            if (cleared)
            {
                (settled ??= new()).Add(edgeId);
                OpenPassage(edgeId, nest.Peer);
                Session.SendChat("The passage falls quiet. It is clear.");
            }
            else if (now - nest.StartedAt > NestPatience)
            {
                (settled ??= new()).Add(edgeId);
                Session.SendChat("The passage goes still again. What woke is out there somewhere.");
            }
        }
        if (settled is null) return;
        foreach (var edgeId in settled)
        {
            _nests.Remove(edgeId);
            SetClearing(edgeId, false);
        }
    }

    void SetClearing(long edgeId, bool clearing)
    {
        if (clearing ? _clearing.Add(edgeId) : _clearing.Remove(edgeId))
        {
            Rpc(MethodName.ClearingChangedRpc, edgeId, clearing);
            ClearingChanged?.Invoke();
        }
    }

    public override void _Process(double delta)
    {
        // The check runs only on the host and only while a nest or fight is pending; otherwise the
        // timer stays frozen.
        if (!IsAuthority || _nests.Count == 0 && _fights.Count == 0) return;
        _nestCheckIn -= delta;
        if (_nestCheckIn <= 0)
        {
            // Nests and Wardens are checked once a second, not every frame.
            _nestCheckIn = 1;
            CheckNests();
            CheckWardens();
        }
    }

    bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;
}
