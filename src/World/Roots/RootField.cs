using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// The remnant's root network, run by the authority: the rooting of its nodes, their
/// dungeons and boss vaults, and the Deep Contracts each rooted spire posts.
/// </summary>
public sealed partial class RootField : Node
{
    public const string NodeName = "Roots";

    /// <summary>The resource the first payment is made in.</summary>
    public const string CellItem = "resonance_cell";

    /// <summary>How close to a monolith counts as being at one, for attuning to it.</summary>
    public const float AttuneReach = 15.8f;

    /// <summary>The share of a node's total weight the first payment asks for - the one that is asked for to start it.</summary>
    public const float WalkWeightShare = 0.75f;

    /// <summary>How far down the tree a collection path is traced, from the node the player stood at.</summary>
    public const float HeldRadius = 150f;

    private const float HeldFactorBefore = 0.35f;
    private const float HeldFactorAfter = 0.2f;

    public const float WardenToughness = 12f;

    public const int CacheSlots = 48;

    /// <summary>
    /// 600000 ms is ten minutes.
    /// </summary>
    private const ulong NestPatienceMs = 600000UL;

    private SurgeState _surge;
    private Task<RootNetwork>? _build;
    private TerrainField? _networkFor;
    private RootStore _store;
    private bool _started;
    private double _nestCheckIn;
    private double _chamberCheckIn;

    private double _contractCheckIn;

    /// <summary>How many contracts a spire has seen done.</summary>
    public int ContractRoundOf(MonolithId node) => _contractRounds.GetValueOrDefault(node.Packed);

    /// <summary>The contract a rooted spire offers, once contracts are open.</summary>
    public DeepContract? OfferAt(MonolithId node)
    {
        var net = Network;
        // No offer while the network is still building, before contracts open, or at a spire that
        // is not rooted.
        if (net == null || !DeepContracts.Available(Ending, net.IsChain) || !IsRooted(node))
        {
            return null;
        }

        int rounds = ContractRoundOf(node);
        // Without a session the seed falls back to 0.
        return DeepContracts.Offer(Session?.WorldSeed ?? 0L, net, node, rounds);
    }

    /// <summary>Whether any contract is under way anywhere, for a prompt to know what it is.</summary>
    public bool AnyContractActive => _contractView.Count > 0;

    public bool ContractActiveAt(MonolithId node, out ContractKind kind, out int progress, out int target)
    {
        if (_contractView.TryGetValue(node.Packed, out var view))
        {
            kind = view.Kind;
            progress = view.Progress;
            target = view.Target;
            return true;
        }

        // The out values are defaults when no contract is under way here.
        kind = ContractKind.ClearPassage;
        progress = 0;
        target = 0;
        return false;
    }

    /// <summary>Raised when a spire's rounds or a contract's state change.</summary>
    public event Action? ContractsChanged;

    /// <summary>Ask for the spire a contract is from (a spire interaction). The host decides.</summary>
    public void RequestContract(MonolithId at, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerContract(at, from, NetworkService.Instance.LocalPeerId);
        }
        else
        {
            // Peer 1 is the host in Godot's multiplayer API.
            RpcId(1L, MethodName.SubmitContract, (long)at.Packed, from);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitContract(long atPacked, Vector3 from)
    {
        if (IsAuthority)
        {
            // The sender id comes from the transport, so a client cannot take a contract on
            // another peer's behalf.
            ServerContract(new MonolithId(atPacked), from, Multiplayer.GetRemoteSenderId());
        }
    }

    /// <summary>
    /// Take the spire's contract on for one peer (the host). A kill runs a small fight
    /// of its own - the mobs and their tally live here, one node at a time.
    /// </summary>
    public bool ServerContract(MonolithId at, Vector3 from, long peer)
    {
        if (!IsAuthority)
        {
            return false;
        }

        var standing = StandingOf(peer, from);
        // Refused when there is no offer, when a fight is already running at this spire, or when
        // the node nearest the peer is not this spire.
        if (OfferAt(at) is not { } offer ||
            _contractFights.ContainsKey(at.Packed) ||
            !TryFindNear(standing, out var node) || node.Id != at ||
            AnimalField.Current is not { } animals ||
            WorldRuntime.Current is not { } world)
        {
            Refuse(peer, RootRequest.Contract, at.Packed);
            return false;
        }

        var run = new ContractRun(offer, peer);
        var fight = new ContractFight(run);
        if (offer.Kind == ContractKind.ClearPassage)
        {
            SpawnAround(animals, world, node, standing, peer, offer.Target, fight.Mobs);
            // A clearing contract that spawned nothing is refused and never stored. A surge starts
            // with no mobs; its waves come from CheckContracts.
            if (fight.Mobs.Count == 0)
            {
                Refuse(peer, RootRequest.Contract, at.Packed);
                return false;
            }
        }

        _contractFights[at.Packed] = fight;
        Session.SendChat(offer.Kind == ContractKind.ClearPassage
            ? "The spire posts a task: the passage has filled again. Clear it."
            : $"The spire posts a task: a surge is coming. Hold the ground for {offer.Target} seconds.");
        TellContract(at, fight, force: true);
        GD.Print($"[roots] contract {offer.Id} ({offer.Kind}, round {offer.Round}) taken at {at.Packed} by peer {peer}");
        return true;
    }

    /// <summary>Zombies spawned in a ring around a node, lured toward the asker.</summary>
    private static void SpawnAround(AnimalField animals, WorldRuntime world, RootNode node, Vector3 asker,
        long peer, int count, List<AnimalRecord> into)
    {
        var random = new RandomNumberGenerator();
        random.Randomize();
        int before = into.Count;
        // Attempts are capped at four per mob wanted (6 mobs allow 24 tries), so a ring with
        // little usable ground returns fewer mobs than asked. The count is taken from before, so
        // mobs already in the list from earlier waves don't count toward this call.
        for (int tries = 0; tries < count * 4 && into.Count - before < count; tries++)
        {
            float bearing = (float)random.RandfRange(0.0f, MathF.PI * 2.0f);
            float distance = (float)random.RandfRange(15.8f, 25.8f);
            float x = (float)(node.Position.X + Mathf.Cos(bearing) * distance);
            float z = (float)(node.Position.Z + Mathf.Sin(bearing) * distance);
            float y = world.HeightAt(x, z);
            // A point whose ground height is under 1 is skipped and still uses up a try.
            if (y < 1f)
            {
                continue;
            }

            var at = new Vector3(x, y, z);
            float facing = (float)Mathf.Atan2(at.X - asker.X, at.Z - asker.Z);
            if (animals.ServerSpawn("zombie", at, facing, out var record) && record != null)
            {
                into.Add(record);
                AnimalBrain.OnLured(record, Actor.Mind.Quarry.Player(peer), asker, 90f);
            }
        }
    }

    private void CheckContracts(double dt)
    {
        if (_contractFights.Count == 0 || AnimalField.Current is not { } animals || WorldRuntime.Current is not { } world)
        {
            return;
        }

        // Finished spires are gathered here and removed after the loop, because removing from
        // _contractFights while iterating it would throw.
        List<long>? done = null;
        foreach (var (packed, fight) in _contractFights)
        {
            var node = new MonolithId(packed);
            // A fight whose node is gone from the network ends silently, with no chat and no
            // reward.
            if (Network is not { } net || !net.TryGetNode(node, out var rootNode))
            {
                (done ??= new List<long>()).Add(packed);
                continue;
            }

            int alive = CountAlive(animals, fight.Mobs);
            var here = SurvivorsNear(rootNode.Position);
            var outcome = fight.Run.Step(dt, alive, here.Count);
            if (outcome == ContractOutcome.Running)
            {
                if (fight.Run.IsSurge && fight.Run.TakeWave(alive))
                {
                    // A wave is lured toward the first peer standing by the spire, or toward the
                    // taker when nobody is there.
                    long bearing = here.Count > 0 ? here[0] : fight.Run.Peer;
                    SpawnAround(animals, world, rootNode, StandingOf(bearing, rootNode.Position), bearing,
                        fight.Run.WaveSize(here.Count), fight.Mobs);
                }

                TellContract(node, fight);
                continue;
            }

            (done ??= new List<long>()).Add(packed);
            switch (outcome)
            {
                case ContractOutcome.Succeeded:
                    Complete(node, fight, here);
                    break;
                case ContractOutcome.Lapsed:
                    Session.SendChat("The spire's task lapses. What it woke is out there somewhere.");
                    break;
                default:
                    Session.SendChat("The surge goes by an empty spire. The task is gone.");
                    break;
            }
        }

        if (done == null)
        {
            return;
        }

        foreach (long packed in done)
        {
            _contractFights.Remove(packed);
            SetContractView(packed, null);
        }
    }

    /// <summary>Finish a done contract: its rewards to each survivor, the spire's round up.</summary>
    private void Complete(MonolithId node, ContractFight fight, List<long> survivors)
    {
        // The round, everywhere the row is kept (so a package sent later carries it):
        _contractRounds[node.Packed] = ContractRoundOf(node) + 1;
        Persist();
        Rpc(MethodName.ContractRoundRpc, (long)node.Packed, ContractRoundOf(node));

        // The taker is always paid, even if away from the spire or dead. The check keeps them from
        // being paid twice when they are also among those nearby.
        if (!survivors.Contains(fight.Run.Peer))
        {
            survivors.Add(fight.Run.Peer);
        }

        foreach (long peer in survivors)
        {
            // A peer with no bag is skipped and gets nothing.
            if (BagOf(peer) is not { } bag)
            {
                continue;
            }

            var contract = fight.Run.Contract;
            foreach (var reward in contract.Reward)
            {
                bag.ServerGive(new ItemStack(reward.ItemId, reward.Count));
            }
        }

        Session.SendChat("The spire's task is done. Its reward is in the hands of those who held the ground.");
        GD.Print($"[roots] contract {fight.Run.Contract.Id} done at {node.Packed}; {survivors.Count} paid; " +
                 $"the spire stands at round {ContractRoundOf(node)}");
    }

    private static int CountAlive(AnimalField animals, List<AnimalRecord> mobs)
    {
        int alive = 0;
        foreach (var record in mobs)
        {
            // A mob counts as alive only if it is not dead and is still held by the animal field,
            // so despawned mobs count as gone.
            if (!record.IsDead && animals.Animals.Contains(record))
            {
                alive++;
            }
        }
        return alive;
    }

    /// <summary>The live players standing by the spire at a node - the only ones who can help.</summary>
    private List<long> SurvivorsNear(Vector3 spire)
    {
        var here = new List<long>();
        if (Session?.Bodies == null)
        {
            return here;
        }

        foreach (var (peer, body) in Session.Bodies)
        {
            // Bodies that have been freed are skipped.
            if (!GodotObject.IsInstanceValid(body))
            {
                continue;
            }

            if (body is Actor.Player.PlayerController controller && controller.IsDead)
            {
                continue;
            }

            // Only players within 60 units of the spire count toward a hold or share a reward.
            if (body.GlobalPosition.DistanceTo(spire) <= 60.0)
            {
                here.Add(peer);
            }
        }
        return here;
    }

    private void TellContract(MonolithId node, ContractFight fight, bool force = false)
    {
        // Without an AnimalField every spawned mob counts as alive.
        int alive = AnimalField.Current is { } animals ? CountAlive(animals, fight.Mobs) : fight.Mobs.Count;
        // Progress is capped at the target, so a status never reads past done.
        int progress = Math.Min(fight.Run.Progress(alive), fight.Run.Contract.Target);
        // Only surge progress is bucketed, rounded up to a step of 5 (7 gives 10, 0 stays 0, 5
        // stays 5), so a hold sends a status about once per five steps rather than every frame.
        // The exact progress is still what gets sent and kept.
        int quantized = fight.Run.IsSurge ? ((progress + 4) / 5) * 5 : progress;
        if (!force && quantized == fight.Told)
        {
            return;
        }

        fight.Told = quantized;
        SetContractView(node.Packed, (fight.Run.Contract.Kind, progress, fight.Run.Contract.Target));
        Rpc(MethodName.ContractStatusRpc, (long)node.Packed, (int)fight.Run.Contract.Kind, progress,
            fight.Run.Contract.Target);
    }

    private void SetContractView(long node, (ContractKind Kind, int Progress, int Target)? view)
    {
        if (view is { } shown)
        {
            _contractView[node] = shown;
        }
        else if (_contractView.Remove(node))
        {
            // Sent once more with a kind no contract has (a kind is never negative), so the
            // node's state clears on every copy; a status the remover never held is not sent.
            Rpc(MethodName.ContractStatusRpc, node, -1, 0, 0);
        }

        // Raised even when a removed view was not held, so listeners always refresh.
        ContractsChanged?.Invoke();
    }

    /// <summary>On each peer: a node's contract state, from the host.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ContractStatusRpc(long node, int kind, int progress, int target)
    {
        // Any peer can call this RPC, so anything not sent by the host is ignored.
        if (!FromHost())
        {
            return;
        }

        // A negative or unknown kind clears the node's state on this peer, matching the clear sent
        // by SetContractView.
        if (kind < 0 || !Enum.IsDefined((ContractKind)kind))
        {
            _contractView.Remove(node);
        }
        else
        {
            _contractView[node] = ((ContractKind)kind, progress, target);
        }

        ContractsChanged?.Invoke();
    }

    /// <summary>On each peer: a node's rounds done, from the host.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ContractRoundRpc(long node, int rounds)
    {
        // A negative round count is ignored.
        if (!FromHost() || rounds < 0)
        {
            return;
        }

        _contractRounds[node] = rounds;
        ContractsChanged?.Invoke();
    }

    /// <summary>
    /// For a peer joining late: every spire's rounds first, then every contract under way.
    /// </summary>
    private void SendContractsTo(long peerId)
    {
        foreach (var (node, rounds) in _contractRounds)
        {
            RpcId(peerId, MethodName.ContractRoundRpc, node, rounds);
        }

        foreach (var (node, status) in _contractView)
        {
            RpcId(peerId, MethodName.ContractStatusRpc, node, (int)status.Kind, status.Progress, status.Target);
        }
    }

    /// <summary>
    /// A line per node for the contract command (<see cref="TakeContractAt"/>): what each
    /// spire offers or has under way, and how many rounds it has done.
    /// </summary>
    internal string DescribeContracts()
    {
        var net = Network;
        if (net == null)
        {
            return "The root network is still being built; try again in a moment.";
        }

        if (!DeepContracts.Available(Ending, net.IsChain))
        {
            return "Deep Contracts open once the world has ended (the Convergence). " +
                   "'contract open [wake|hold|sever]' does that without the fights, for testing.";
        }

        var lines = new List<string> { "Deep Contracts ('contract <number>' goes to that spire and takes its contract):" };
        for (int i = 0; i < net.Nodes.Count; i++)
        {
            var node = net.Nodes[i];
            string state;
            if (ContractActiveAt(node.Id, out var kind, out int progress, out int target))
            {
                state = $"UNDER WAY ({kind}, {progress} of {target})";
            }
            else if (OfferAt(node.Id) is { } offer)
            {
                string pays = string.Join(", ", offer.Reward.Select(r => $"{r.Count} {r.ItemId}"));
                state = $"offers {offer.Kind} {offer.Target}" +
                        $"{(offer.Kind == ContractKind.DefendSurge ? " s" : " mobs")}, pays {pays}";
            }
            else
            {
                state = "not rooted";
            }

            lines.Add($"  {i}: at {node.Position.X:0}, {node.Position.Z:0}  " +
                      $"(done {ContractRoundOf(node.Id)}; {state})");
        }

        return string.Join('\n', lines);
    }

    /// <summary>
    /// Teleport the host's body to a spire and ask it for what it posts (the host's only).
    /// Standing there first is the real thing: ServerContract reads where a peer is, and the
    /// spawning needs somewhere to arrive. Opening the world from here is
    /// <see cref="OpenWorldForContracts"/> - a spire might post nothing without it.
    /// </summary>
    internal string TakeContractAt(int index)
    {
        if (!IsAuthority)
        {
            return "Only the host can do that.";
        }

        var net = Network;
        if (net == null || index < 0 || index >= net.Nodes.Count)
        {
            return "There is no such node.";
        }

        if (Session.LocalClient?.Body is not { } body)
        {
            return "There is no player of yours to put there.";
        }

        var node = net.Nodes[index];
        // The body is set 3 units off and 1.5 up from the node. ServerContract then reads that
        // position as where the peer stands.
        body.GlobalPosition = node.Position + new Vector3(3f, 1.5f, 0f);
        bool taken = ServerContract(node.Id, body.GlobalPosition, NetworkService.Instance.LocalPeerId);
        return taken
            ? $"Contract taken at node {index}."
            : "The spire would not post it (not rooted, one already under way, or nothing could be spawned).";
    }

    /// <summary>
    /// Root every node and end the world as the given ending, without the fights - for testing
    /// contracts. Every other connected peer is told the ending now.
    /// </summary>
    internal string OpenWorldForContracts(RootEnding ending)
    {
        if (!IsAuthority || Network is not { } rooty)
        {
            return "Only the host can do that, once the root network is built.";
        }

        foreach (var node in rooty.Nodes)
        {
            // Add is true only for newly rooted nodes, so NodeRooted fires once per node, with
            // peer 0 and a false flag.
            if (_rooted.Add(node.Id.Packed))
            {
                NodeRooted?.Invoke(node.Id, 0L, false);
            }
        }

        Ending = ending;
        EndingChanged?.Invoke(ending);
        Persist();
        // The host has its own state already, so only other peers are sent the ending.
        foreach (long peer in Session.Bodies.Keys)
        {
            if (peer != NetworkService.Instance.LocalPeerId)
            {
                SendConvergenceTo(peer);
            }
        }

        ContractsChanged?.Invoke();
        return $"Every node is rooted and the world has ended as {ending}. 'contract' lists the offers.";
    }

    /// <summary>How many nodes are stocked.</summary>
    internal int StockedCount => _stocked.Count;

    private AnimalField? _bossEventField;

    private void EnsureBossPhaseHook(AnimalField animals)
    {
        // The handler is attached to one AnimalField at a time. When the field changes it is
        // detached from the old one, so a phase shift is never handled twice.
        if (_bossEventField == animals)
        {
            return;
        }

        if (_bossEventField != null)
        {
            _bossEventField.BossPhaseShifted -= OnBossPhaseShifted;
        }

        _bossEventField = animals;
        animals.BossPhaseShifted += OnBossPhaseShifted;
    }

    private void OnBossPhaseShifted(AnimalRecord warden, int newPhase, int reinforcements)
    {
        if (!IsAuthority || reinforcements <= 0 || WorldRuntime.Current is not { } world ||
            AnimalField.Current is not { } animals)
        {
            return;
        }

        // Only the fight that owns this Warden gets reinforcements. If no survivor of it is on the
        // boss level, the summoned count is dropped, not kept for later.
        foreach (var fight in _fights.Values)
        {
            if (fight.Warden != warden)
            {
                continue;
            }

            // Reinforcements go into this fight's own boss room, around the survivors
            // standing on the boss level.
            var people = SurvivorsIn(fight.Slot);
            int bossFloor = TaprootChamber.FloorCount(world.Seed, fight.Slot) - 1;
            var inBoss = people.Where(s => s.Floor == bossFloor).ToList();
            if (inBoss.Count == 0)
            {
                return;
            }

            var plan = DungeonLayout.For(world.Seed, fight.Slot, bossFloor);
            var centre = TaprootChamber.Centre(world.ChamberDistrictX, fight.Slot, bossFloor);
            var places = plan.Places(plan.BossIndex, reinforcements, 0.78f);
            float guardTough = TaprootChamber.GuardToughness(plan.BossIndex,
                warden.BossTier + bossFloor, false);
            for (int i = 0; i < places.Length; i++)
            {
                // Reinforcements are shared out over the boss-level survivors in turn (3 places
                // and 2 survivors give 0, 1, 0).
                var survivor = inBoss[i % inBoss.Count];
                // Only the first place takes the Bilemaw role, and only when the Warden is one.
                var role = warden.BossArchetype == WardenArchetype.Bilemaw && i == 0
                    ? WardenArchetype.Bilemaw
                    : WardenArchetype.None;
                SpawnMob(animals, fight, centre, places[i], survivor.Peer, survivor.Position,
                    warden: false, guardTough, role, bossTier: warden.BossTier);
            }

            GD.Print($"[roots] Warden phase {newPhase} summoned {places.Length} reinforcement(s) in dungeon {fight.Slot} level {bossFloor + 1}");
            return;
        }
    }

    /// <summary>The continent ring a node's slot stands on, for its Boss Vault tier; 0 when unknown.</summary>
    private int ContinentRingOf(int slot)
    {
        // Gives 0 for an out-of-range slot or when the world has no continent field.
        if (Network is not { } net || slot < 0 || slot >= net.Nodes.Count
            || WorldRuntime.Current?.Field.Continents is not { } field)
        {
            return 0;
        }

        var node = net.Nodes[slot].Position;
        return field.Nearest((float)node.X, (float)node.Z).Ring;
    }

    /// <summary>The Boss Vault tier of a node's own vault now.</summary>
    private int TierOf(int slot)
    {
        // The tier depends on how many nodes are rooted, so the same vault wakes at a higher tier
        // as more of the network is rooted.
        return TaprootChamber.DungeonTier(ContinentRingOf(slot), _rooted.Count);
    }

    public event Action<MonolithId, long, bool>? NodeRooted;

    /// <summary>Raised when the world's ending changes.</summary>
    public event Action<RootEnding>? EndingChanged;

    /// <summary>Raised when what is unlocked changes.</summary>
    public event Action? UnlockChanged;

    /// <summary>The world's ending, as the roots see it right now.</summary>
    public RootEnding Ending { get; private set; }

    /// <summary>How many nodes are rooted right now (the tier of a boss vault scales on this).</summary>
    public int RootedCount => _rooted.Count;

    /// <summary>Whether a node is rooted, by its terrain id.</summary>
    public bool IsRooted(MonolithId id) => _rooted.Contains(id.Packed);

    /// <summary>Whether a node's dungeon is unlocked.</summary>
    public bool IsUnlocked(MonolithId id) => _unlocked.Contains(id.Packed);

    /// <summary>Whether a node's boss vault door is opened (by its code, or if rooted).</summary>
    public bool IsBossDoorUnlocked(MonolithId id)
    {
        // Rooting a node also counts as opening its vault door.
        return _bossDoorsUnlocked.Contains(id.Packed) || _rooted.Contains(id.Packed);
    }

    public bool IsBossDoorUnlockedSlot(int slot)
    {
        if (Network is { } net && slot >= 0 && slot < net.Nodes.Count)
        {
            return IsBossDoorUnlocked(net.Nodes[slot].Id);
        }

        return false;
    }

    /// <summary>Request unlocking a boss vault door using a code.</summary>
    public void RequestUnlockBossDoor(int slot, string code)
    {
        if (IsAuthority)
        {
            ServerUnlockBossDoor(slot, code, NetworkService.Instance.LocalPeerId);
        }
        else if (IsInsideTree())
        {
            RpcId(1L, MethodName.SubmitBossDoorCode, slot, code);
        }
    }

    /// <summary>Host: check a peer's code for a node's boss vault door, open it and wake its Warden.</summary>
    public bool ServerUnlockBossDoor(int slot, string code, long peer)
    {
        if (!IsAuthority || Network is not { } net || WorldRuntime.Current is not { } world ||
            slot < 0 || slot >= net.Nodes.Count || slot >= 24)
        {
            return false;
        }

        // A wrong code returns false with no message back to the peer.
        if (!DungeonCodeLock.IsCorrect(world.Seed, slot, code))
        {
            return false;
        }

        var id = net.Nodes[slot].Id;
        // Add is true only the first time, so the save, broadcast and chat happen once. The Warden
        // wake below still runs on every correct code and relies on its own once-only guard.
        if (_bossDoorsUnlocked.Add(id.Packed))
        {
            Persist();
            // Rpc can only be sent while the node is in the scene tree.
            if (IsInsideTree())
            {
                Rpc(MethodName.BossDoorChangedRpc, id.Packed, true);
            }
            Chambers?.RefreshBossDoor(slot, true, true);
            Session.SendChat("The alien vault cipher disengages. Heavy bulkhead doors rumble open.");
            GD.Print($"[roots] Boss Vault door unlocked for slot {slot} by peer {peer}");
        }
        WakeBossVaultOnUnlock(world, slot, peer);
        return true;
    }

    /// <summary>
    /// Wake and open a node's Warden boss fight in its lair when the vault is code-unlocked.
    /// Every boss stock gets its own Warden and its own arena, so unlocking any boss vault
    /// must start that node's fight.
    /// </summary>
    private void WakeBossVaultOnUnlock(WorldRuntime world, int slot, long peer)
    {

        if (Network is not { } net || AnimalField.Current is not { } animals)
        {
            return;
        }

        long id = net.Nodes[slot].Id.Packed;
        // A rooted node's vault is already open (see IsBossDoorUnlocked) and wakes no Warden.
        if (_rooted.Contains(id))
        {
            return;
        }

        // One fight per node, keyed by its packed id. The first peer to open the door creates it.
        if (!_fights.TryGetValue(id, out var fight))
        {
            fight = new WardenFight(peer, slot);
            _fights[id] = fight;
        }

        // The fight wakes on the boss level - the deepest one.
        int bossFloor = TaprootChamber.FloorCount(world.Seed, slot) - 1;
        var plan = DungeonLayout.For(world.Seed, slot, bossFloor);
        // Once per floor and boss room per fight.
        if (!fight.Woken.Add((bossFloor, plan.BossIndex)))
        {
            return;
        }

        EnsureBossPhaseHook(animals);
        var chamberCenter = TaprootChamber.Centre(world.ChamberDistrictX, slot, bossFloor);
        Vector3 arena;
        // The fight is aimed at the unlocking peer's body, or at the boss room's arrival point
        // when that body is missing or freed.
        if (Session.Bodies.TryGetValue(peer, out var body) && GodotObject.IsInstanceValid(body))
        {
            arena = body.GlobalPosition;
        }
        else
        {
            arena = TaprootChamber.ToWorld(chamberCenter, plan.BossArrival(0));
        }

        // The tier comes from the node's continent ring and how many nodes are rooted;
        // the guards' level adds the boss floor.
        int tier = TierOf(slot);
        // The guards' level is capped at 8 (tier 7 on floor 3 gives 8, not 10).
        int level = Math.Min(8, tier + bossFloor);
        var archetype = BossSpecs.ArchetypeFor(world.Seed, slot);
        var bossRoom = plan.Rooms[plan.BossIndex];
        var bossAt = plan.Nearest(bossRoom.Centre, 1.2f);
        float bossTough = BossSpecs.ToughnessFor(tier);
        SpawnMob(animals, fight, chamberCenter, bossAt, peer, arena, warden: true, bossTough, archetype,
            bossTier: tier);
        var places = plan.Places(plan.BossIndex, TaprootChamber.PackSize(_rooted.Count), 0.7f);
        float guardToughness = TaprootChamber.GuardToughness(bossRoom.Ordinal + bossFloor, level, false);
        for (int i = 0; i < places.Length; i++)
        {
            var role = archetype == WardenArchetype.Bilemaw && i == 0
                ? WardenArchetype.Bilemaw
                : WardenArchetype.None;
            SpawnMob(animals, fight, chamberCenter, places[i], peer, arena, warden: false, guardToughness, role,
                bossTier: tier);
        }

        int phases = BossSpecs.PhaseCountFor(tier);
        Session.SendChat("The " + BossSpecs.TitleOf(archetype) + " turns toward you.");
        GD.Print($"[roots] {BossSpecs.TitleOf(archetype)} woke on vault unseal (slot {slot}, level {bossFloor + 1}, tier {tier}, {phases} phases)");

    }

    public bool IsAllRooted()
    {
        // A network with fewer than 3 nodes, or none, is never all rooted.
        return Network?.Nodes is { Count: >= 3 } nodes && nodes.All(node => IsRooted(node.Id));
    }

    /// <summary>
    /// What the world's night factor is scaled by under the ending the roots have been given:
    /// below 1 for Wake, above 1 for Sever.
    /// </summary>
    public float WorldNightFactor => Ending switch
    {
        RootEnding.Wake => 0.5f,
        RootEnding.Sever => 1.3f,
        _ => 1f,
    };

    /// <summary>What the night rate of sanity drain is scaled by: halved once the world ends as Wake.</summary>
    public float SanityDrainFactor => Ending == RootEnding.Wake ? 0.5f : 1f;

    /// <summary>Offer a node a plant from the player's hand (the interaction path). The host decides.</summary>
    public void RequestRoot(MonolithId at, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerRoot(at, from, NetworkService.Instance.LocalPeerId);
        }
        else
        {
            RpcId(1L, MethodName.SubmitRoot, (long)at.Packed, from);
        }
    }

    /// <summary>Submit an ending choice at a node on behalf of the player (host).</summary>
    public void RequestEnding(RootEnding choice, MonolithId at, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerEnding(choice, at, from, NetworkService.Instance.LocalPeerId);
        }
        else
        {
            RpcId(1L, MethodName.SubmitEnding, (int)choice, (long)at.Packed, from);
        }
    }

    /// <summary>Request descent into a node's dungeon (the interaction path). The host decides.</summary>
    public void RequestDescend(MonolithId at, Vector3 from)
    {
        if (IsAuthority)
        {
            ServerDescend(at, from, NetworkService.Instance.LocalPeerId);
        }
        else
        {
            RpcId(1L, MethodName.SubmitDescend, (long)at.Packed, from);
        }
    }

    /// <summary>
    /// Host: send a peer standing at a woken node into level one of its dungeon, if the node
    /// is unlocked or rooted.
    /// </summary>
    public bool ServerDescend(MonolithId at, Vector3 from, long peer)
    {
        if (!IsAuthority)
        {
            return false;
        }

        int nodeSlot = Network?.SlotOf(at) ?? -1;
        // Needs the dungeon unlocked or the node rooted, a slot below 24, and the peer standing at
        // an awake node.
        if ((!IsUnlocked(at) && !IsRooted(at)) || nodeSlot < 0 || nodeSlot >= 24 || !AtAwakeNode(StandingOf(peer, from), at) ||
            WorldRuntime.Current is not { } world)
        {
            Refuse(peer, RootRequest.Descend, at.Packed);
            return false;
        }

        var start = TaprootChamber.Centre(world.ChamberDistrictX, nodeSlot, 0);
        // Level one is built before the teleport so the peer has somewhere to land.
        Chambers?.Ensure(nodeSlot, world, 0);
        var plan = DungeonLayout.For(world.Seed, nodeSlot, 0);
        // The arrival spot is picked by how many peers are already in the dungeon, taken before
        // this peer moves, so each new arrival lands somewhere different.
        Session.ServerTeleport(peer, TaprootChamber.ToWorld(start, plan.Arrival(PeersIn(nodeSlot).Count)));
        return true;
    }
}
