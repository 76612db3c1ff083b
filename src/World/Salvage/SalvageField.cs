using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// The runtime for weapon wreckage: salvage sites that stream with the camera,
/// take a charge to break open, and stay broken in the host's ledger until the
/// respawn span has passed.
///
/// The sites are generated from the ground rather than authored, so only their
/// enumeration runs on a worker; the standing pile is spawned per site and only
/// near the camera.
///
/// The host keeps a ledger of opened sites (packed id to game time): a strike
/// lands through a small RPC, the host answers with scrap and, occasionally, a
/// finer find, broadcasts the open, and every client frees the pile. A client
/// that joins later is sent the ledger, so nothing already opened stands for it.
/// </summary>
public sealed partial class SalvageField : Node {
    public const string NodeName = "Salvage";
    public static SalvageField Current { get; private set; }

    /// <summary>
    /// How far out the sites are watched for.
    /// </summary>
    public const float StreamRadius = 160f;

    /// <summary>
    /// How far the player walks before the standing set is re-examined.
    /// </summary>
    private const float RestreamDistance = 24f;

    /// <summary>
    /// One scan's state: whether a worker is running, whether a new scan is due,
    /// the completed product taken by the main thread in _Process, and a failure
    /// to report there.
    /// </summary>
    private int _scanRunning;
    private bool _scanDirty;
    private List<SalvagePlacement> _completedScan;
    private string _scanFailure;

    /// <summary>
    /// The time, in microseconds, that drawing the pending piles in may spend
    /// per frame, as granted by StreamBudget.
    /// </summary>
    private const long SpawnBudgetUsec = 1000L;

    /// <summary>
    /// The largest blow one client strike may carry; a real swing or round is far below it.
    /// </summary>
    private const float MaxDamagePerRequest = 2000f;

    private SalvageStore _store;

    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;

    /// <summary>
    /// What the field streams around: the viewpoint.
    /// </summary>
    public Node3D Target { get; set; }

    /// <summary>
    /// How many piles are standing locally right now.
    /// </summary>
    public int StandingCount => _standing.Count;

    public int TakenCount => _taken.Count;

    /// <summary>
    /// Opened sites, by packed id to the game-time seconds they were opened at
    /// — the persisted fact. An entry counts as empty only while the respawn
    /// span has not passed; PruneLedger forgets the ones that have.
    /// </summary>
    private readonly Dictionary<long, double> _taken = new();

    /// <summary>
    /// How much damage each standing pile still needs, by packed site id. The
    /// host accumulates strikes here until a pile opens, and forgets the entry
    /// once it does.
    /// </summary>
    private readonly Dictionary<long, float> _wounds = new();

    private readonly RandomNumberGenerator _lootRng = new RandomNumberGenerator();

    /// <summary>
    /// Now, in game-time seconds — the clock persisted world-facts keep. TimeManager
    /// can be absent, where the reading is zero.
    /// </summary>
    private static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0.0;

    /// <summary>
    /// How long an opened site stays empty before a pile comes back: six
    /// in-game days.
    /// </summary>
    private static double RespawnSeconds => 518400.0;

    /// <summary>
    /// Whether the site has stood open for less than the respawn span — the one
    /// question both the host's strike handler and the standing view ask, so a
    /// pile that respawns and a pile that never opened cannot disagree.
    /// </summary>
    public bool IsEmpty(SalvageId id) =>
        _taken.TryGetValue(id.Packed, out double at) && Now() - at < RespawnSeconds;

    /// <summary>
    /// Forgets every open whose respawn span has passed, so _taken stays the set
    /// of sites that are genuinely empty. Run before each scan.
    /// </summary>
    private void PruneLedger() {
        if (_taken.Count == 0) {
            return;
        }
        double now = Now();
        List<long> due = null;
        foreach ((long packed, double at) in _taken) {
            if (now - at >= RespawnSeconds) {
                due ??= new List<long>();
                due.Add(packed);
            }
        }
        if (due == null) {
            return;
        }
        foreach (long packed in due) {
            _taken.Remove(packed);
        }
    }

    private readonly Dictionary<long, SalvagePile> _standing = new();

    /// <summary>
    /// Scratch for the set of sites wanted this step, kept across steps.
    /// </summary>
    private readonly HashSet<long> _wanted = new();

    /// <summary>
    /// The worker's completed finds, waiting on the main thread to turn each
    /// into a pile.
    /// </summary>
    private readonly Queue<SalvagePlacement> _pendingSpawns = new();

    /// <summary>
    /// Sites already waiting in _pendingSpawns — the queue also holds sites
    /// since driven off, so membership answers what is waiting without
    /// scanning it for a site whose entry has gone.
    /// </summary>
    private readonly HashSet<long> _queuedSpawns = new();

    /// <summary>
    /// Where the standing set was last examined. Out of band before the first
    /// step, so that one always examines.
    /// </summary>
    private Vector3 _lastStreamAt = new Vector3(float.MaxValue, 0.0f, float.MaxValue);
    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

    /// <summary>
    /// True once the ledger has been read, so Load runs only once.
    /// </summary>
    private bool _started;

    public override void _Ready() => Current = this;

    public override void _ExitTree() {
        _cancellation.Cancel();
        _cancellation.Dispose();
        // Not only at quit: an opened charge must still be there tomorrow,
        // whatever the exit did.
        Save();
        if (Current == this) {
            Current = null;
        }
    }

    public override void _Notification(int what) {
        if (what == NotificationWMCloseRequest) {
            Save();
        }
    }

    public override void _Process(double delta) {
        string failure = Interlocked.Exchange(ref _scanFailure, null);
        if (failure != null) {
            GD.PushError("[SalvageField] worker scan failed: " + failure);
        }
        List<SalvagePlacement> scanned = Interlocked.Exchange(ref _completedScan, null);
        if (scanned != null) {
            ApplyScan(scanned);
        }
        Node3D target = Target;
        if (target == null || !IsInstanceValid(target)) {
            return;
        }
        Vector3 at = target.GlobalPosition;
        if (at.DistanceSquaredTo(_lastStreamAt) >= RestreamDistance * RestreamDistance) {
            _scanDirty = true;
        }
        if (_scanDirty && Volatile.Read(ref _scanRunning) == 0) {
            WorldRuntime world = WorldRuntime.Current;
            if (world != null) {
                _scanDirty = false;
                _lastStreamAt = at;
                PruneLedger();
                DispatchScan(world, at);
            }
        }
        DrainPendingSpawns();
    }

    /// <summary>
    /// Enumerates the sites around the viewpoint on a worker; the main thread
    /// picks up the result in _Process.
    /// </summary>
    private void DispatchScan(WorldRuntime world, Vector3 around) {
        TerrainField terrains = world.Field;
        TerrainSurface surface = world.Surface;
        float radius = TravelDetail.GroundReach(StreamRadius * TravelDetail.Keep(25f, 60f, .65f));
        CancellationToken token = _cancellation.Token;
        Interlocked.Exchange(ref _scanRunning, 1);
        Task.Run(() => {
            try {
                List<SalvagePlacement> found = new List<SalvagePlacement>();
                if (radius > 0f && !token.IsCancellationRequested) {
                    SalvageSites.Near(terrains, (float)around.X, (float)around.Z, radius, surface.Height, found);
                }
                if (!token.IsCancellationRequested) {
                    Interlocked.Exchange(ref _completedScan, found);
                }
            } catch (System.Exception exception) {
                Interlocked.Exchange(ref _scanFailure, exception.ToString());
            } finally {
                Interlocked.Exchange(ref _scanRunning, 0);
            }
        }, token);
    }

    private void ApplyScan(List<SalvagePlacement> scanned) {
        _wanted.Clear();
        foreach (SalvagePlacement placement in scanned) {
            if (IsEmpty(placement.Id)) {
                continue;
            }
            long packed = placement.Id.Packed;
            _wanted.Add(packed);
            // No fresh enumeration may queue another instance of a site already
            // waiting: a queue holding two instances of one site would stand two
            // piles there.
            if (!_standing.ContainsKey(packed) && _queuedSpawns.Add(packed)) {
                _pendingSpawns.Enqueue(placement);
            }
        }
        // List initialised on demand: most passes drive nothing off.
        List<long> driven = null;
        foreach ((long packed, SalvagePile pile) in _standing) {
            if (!_wanted.Contains(packed)) {
                driven ??= new List<long>();
                driven.Add(packed);
                StreamFade.OutAndFree(pile);
            }
        }
        if (driven == null) {
            return;
        }
        foreach (long packed in driven) {
            _standing.Remove(packed);
        }
    }

    /// <summary>
    /// Turns queued finds into standing piles, front of the queue first,
    /// within the frame's spare-time budget.
    /// Stops once the budget is spent whoever is still waiting is next
    /// frame's problem.
    /// </summary>
    private void DrainPendingSpawns() {
        if (_pendingSpawns.Count == 0) {
            return;
        }
        long allowance = StreamBudget.Allowance(SpawnBudgetUsec);
        if (allowance <= 0L) {
            return;
        }
        ulong start = Time.GetTicksUsec();
        while (_pendingSpawns.Count > 0) {
            SalvagePlacement placement = _pendingSpawns.Dequeue();
            long packed = placement.Id.Packed;
            _queuedSpawns.Remove(packed);
            if (!_wanted.Contains(packed) || _standing.ContainsKey(packed) || IsEmpty(placement.Id)) {
                continue;
            }
            SalvagePile pile = SalvagePile.Create(placement);
            AddChild(pile);
            StreamFade.In(pile);
            _standing[packed] = pile;
            if (Time.GetTicksUsec() - start >= (ulong)allowance) {
                break;
            }
        }
        StreamBudget.Spend(Time.GetTicksUsec() - start);
    }

    /// <summary>
    /// A pile's local end: it stands aside without a word to anyone.
    /// </summary>
    private void RemoveLocal(long packed) {
        if (_standing.Remove(packed, out SalvagePile pile)) {
            pile.QueueFree();
        }
    }

    /// <summary>
    /// A charge landing on a pile — the client's ask. The host's ledger is the
    /// only one allowed to open a site, so clients send the strike to the host,
    /// and the host answers with the open.
    /// </summary>
    public void RequestStrike(SalvageId id, float damage, Vector3 from) {
        if (IsAuthority) {
            ServerStrike(id, damage, from);
        } else {
            RpcId(1, MethodName.SubmitStrike, id.Packed, damage, from);
        }
    }

    /// <summary>
    /// Host: a charge landed and how hard it pulled. The host reconstructs the
    /// site the client aimed at from its own field rather than trusting a client
    /// id, so a client cannot open a wreck from across the map, or one that is
    /// not there at all. Returns whether the site opened.
    /// </summary>
    public bool ServerStrike(SalvageId id, float damage, Vector3 from) {
        if (!IsAuthority || damage <= 0f || IsEmpty(id)) {
            return false;
        }
        WorldRuntime world = WorldRuntime.Current;
        if (world == null || !TryFindPlacement(world, id, from, out SalvagePlacement placement)) {
            return false;
        }
        // Accumulate what the charge cost onto the site's standing wounds, and
        // let nothing open until they pass what a pile can take — one charge or
        // several strikes, the same way.
        float wonds = _wounds.TryGetValue(id.Packed, out float standing) ? standing : SalvageSites.PileHealth;
        float wounds = wonds - damage;
        if (wounds > 0f) {
            _wounds[id.Packed] = wounds;
            return false;
        }
        _wounds.Remove(id.Packed);
        double at = Now();
        _taken[id.Packed] = at;
        Session.Drops.ServerSpawn(new ItemStack("scrap_metal", placement.Yield, 1f), placement.Position + Vector3.Up * .8f,
            Vector3.Up * .6f, Vector3.Zero);
        // One roll, on the host's generator.
        ItemStack find = SalvageLoot.Roll(placement.Kind, _lootRng);
        if (find != null) {
            Session.Drops.ServerSpawn(find, placement.Position + Vector3.Up * .9f, new Vector3(.7f, .7f, 0f), Vector3.Zero);
        }
        GD.Print($"[salvage] {id} ({placement.Kind}) stripped for {placement.Yield} scrap" +
            (find == null ? string.Empty : $", and {find.Count}x {find.ItemId}"));
        Rpc(MethodName.PileTaken, id.Packed, at);
        RemoveLocal(id.Packed);
        _store?.Capture(_taken);
        return true;
    }

    /// <summary>
    /// Re-enumerates the sites near a strike and finds the one the client aimed at:
    /// same id, within 4.5 m of where the strike came from.
    /// </summary>
    private static bool TryFindPlacement(WorldRuntime world, SalvageId id, Vector3 from,
        out SalvagePlacement found) {
        List<SalvagePlacement> enumerated = new List<SalvagePlacement>();
        SalvageSites.Near(world.Field, (float)from.X, (float)from.Z, 9f, world.HeightAt, enumerated);
        foreach (SalvagePlacement e in enumerated) {
            if (e.Id != id) {
                continue;
            }
            float dx = (float)(e.Position.X - from.X);
            float dz = (float)(e.Position.Z - from.Z);
            if (dx * dx + dz * dz > SalvageSites.StrikeRange * SalvageSites.StrikeRange) {
                continue;
            }
            found = e;
            return true;
        }
        found = default;
        return false;
    }

    /// <summary>
    /// Host only, once the session is really up: read what has already broken,
    /// so a pile opened the run before stays open.
    /// </summary>
    public void Load() {
        if (_started || !IsAuthority) {
            return;
        }
        _started = true;
        _store = SalvageStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach ((long packed, double at) in _store.Taken) {
            _taken[packed] = at;
        }
        if (_taken.Count > 0) {
            GD.Print($"[salvage] {_taken.Count} pile(s) already stripped");
        }
    }

    /// <summary>
    /// Host: what has broken so far goes down with everything else.
    /// </summary>
    public void Save() {
        if (_store == null) {
            return;
        }
        _store.Capture(_taken);
        _store.Save();
    }

    /// <summary>
    /// Host: a client that joins after a cleared spot must not see it still standing.
    /// </summary>
    public void SendExistingTo(long peerId) {
        if (!IsAuthority || _taken.Count == 0) {
            return;
        }
        long[] packed = new long[_taken.Count];
        double[] at = new double[_taken.Count];
        int i = 0;
        foreach ((long p, double t) in _taken) {
            packed[i] = p;
            at[i] = t;
            i++;
        }
        RpcId(peerId, MethodName.LedgerReplay, packed, at);
    }

    /// <summary>A client's strike, asking the host whether it counted — and what it cost.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitStrike(long packed, float damage, Vector3 from) {
        // A claimed from farther than a round's reach from where the host sees the sender's body is refused.
        if (IsAuthority && float.IsFinite(damage)
            && Session.Bodies.TryGetValue(Multiplayer.GetRemoteSenderId(), out var body) && IsInstanceValid(body)
            && body.GlobalPosition.DistanceTo(from) <= Zalteno.Core.Combat.PlayerHitField.RoundReach) {
            ServerStrike(new SalvageId(packed), Mathf.Min(damage, MaxDamagePerRequest), from);
        }
    }

    /// <summary>
    /// The host broke the pile: the pile goes for every client alike. The moment
    /// rides along so the client's ledger matches the host's.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PileTaken(long packed, double at) {
        if (!FromHost()) {
            return;
        }
        _taken[packed] = at;
        RemoveLocal(packed);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void LedgerReplay(long[] packed, double[] at) {
        if (!FromHost()) {
            return;
        }
        for (int i = 0; i < packed.Length && i < at.Length; i++) {
            _taken[packed[i]] = at[i];
            RemoveLocal(packed[i]);
        }
    }

    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;
}
