using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;
using Zalteno.Core.App;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life.Crowd;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;
using ZaltenoSky = Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Life;

// The world's wildlife. Animals are generated per streaming cell around the players and held as
// records; the nearest ones get a body (an Animal node), everything else stays data. The host
// simulates and saves them; clients are sent the nearby animals that have no body as a compact crowd.
public sealed partial class AnimalField : Node, IAnimalHabitat, ISightWorld
{
    // Hosts never hear themselves, and packets from anyone but the host are discarded.
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void AcidProjectileRpc(Vector3 origin, Vector3 velocity, float flightTime, float radius, Vector3 target)
    {
        if (!FromHost()) return;
        SpawnAcidGlobLocal(origin, velocity, flightTime, radius, target);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void AcidPoolSpawnedRpc(int id, Vector3 at, float radius, float duration)
    {
        if (!FromHost()) return;
        SpawnAcidPoolVisualLocal(id, at, radius, duration);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void AcidPoolRemovedRpc(int id)
    {
        if (!FromHost()) return;
        RemoveAcidPoolVisualLocal(id);
    }

    /// <summary>The crowd animals this client has been sent by the host (empty on the host).</summary>
    public IReadOnlyCollection<AnimalRecord> CrowdReplicas => _crowdReplicas.Values;

    // The species the crowd can draw, sorted by id; an entry's kind is an index into this.
    internal static AnimalSpecies[] CrowdSpecies => _crowdSpecies ??= [.. AnimalDatabase.All
        .Where(s => s.CrowdLooks > 0)
        .OrderBy(s => s.Id, StringComparer.Ordinal)];

    // The host half of the crowd: every NearCrowdSendInterval, each player's peer is sent the crowd
    // animals near that player which it is not already shown as bodies. Every fifth send reaches
    // 250 m, the others 45 m; a packet holds at most 60 animals.
    private void BroadcastCrowd(float delta)
    {
        _crowdSendIn -= delta;
        if (_crowdSendIn > 0f) return;
        _crowdSendIn = NearCrowdSendInterval;
        if (!NetworkService.Instance.IsOnline || CrowdSpecies.Length == 0) return;
        const float byDay = 62_500f;             // 250 m, squared
        // The reach is a squared distance, compared with FlatSquared. With a divisor of 5, sends
        // 0, 5, 10 and so on reach 62,500 (250 m) and every other send reaches 2,025 (45 m).
        float reach = _crowdSends++ % (int)Mathf.Round(CrowdSendInterval / NearCrowdSendInterval) == 0 ? byDay : NearCrowdRange * NearCrowdRange;
        for (int i = 0; i < _playerPeers.Count && i < _players.Count; i++)
        {
            long peer = _playerPeers[i];
            // Peer 1 is the host itself in Godot's multiplayer, and it is never sent its own
            // crowd. A peer with no view is skipped too.
            if (peer == 1 || !_views.TryGetValue(peer, out var shown)) continue;
            var player = _players[i];
            var n = 0;
            foreach (var c in _animals.Values)
            {
                if (c.Species.CrowdLooks <= 0 || c.IsDead || c.IsBoss || c.IsRising) continue;
                // Animals this peer already shows as bodies are left out, so none appears both as
                // a body and in the crowd.
                if (shown.ContainsKey(c.Id.Packed)) continue;
                if (FlatSquared(player, c.Position) > reach) continue;
                var kind = Array.IndexOf(CrowdSpecies, c.Species);
                if (kind < 0) continue;
                // The buffer at least doubles when it grows and is reused for every peer and every
                // send.
                if ((n + 1) * CrowdEntrySize > _crowdBuffer.Length)
                    Array.Resize(ref _crowdBuffer, Math.Max(1320, _crowdBuffer.Length * 2));
                WriteCrowdEntry(_crowdBuffer.AsSpan(n * CrowdEntrySize, CrowdEntrySize), c, kind);
                n++;
            }
            // Split into packets of at most 60 entries. For example, 130 animals go as 60, 60 and
            // 10. ToArray copies each slice because the RPC takes a byte array.
            for (var off = 0; off < n; off += CrowdEntriesPerPacket)
            {
                int count = Math.Min(CrowdEntriesPerPacket, n - off);
                RpcId(peer, MethodName.CrowdStates, _crowdBuffer.AsSpan(off * CrowdEntrySize, count * CrowdEntrySize).ToArray());
            }
        }
    }

    // One animal's entry, little-endian: packed id, position as three floats, yaw and heading of
    // travel quantised, speed in eighths of a metre, kind a row in CrowdSpecies. An animal that is
    // not moving sends its yaw as its heading.
    /// <summary>The bytes one animal puts on the CrowdStates wire. Stateless.</summary>
    public static void WriteCrowdEntry(Span<byte> into, AnimalRecord animal, int species)
    {
        BinaryPrimitives.WriteInt32LittleEndian(into, animal.Id.Packed);
        BinaryPrimitives.WriteSingleLittleEndian(into[4..], (float)animal.Position.X);
        BinaryPrimitives.WriteSingleLittleEndian(into[8..], (float)animal.Position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(into[12..], (float)animal.Position.Z);
        BinaryPrimitives.WriteInt16LittleEndian(into[16..], QuantiseYaw(animal.Yaw));
        float heading = animal.Desired.LengthSquared() > 1e-6
            ? (float)Mathf.Atan2(-animal.Desired.X, -animal.Desired.Z)
            : animal.Yaw;
        BinaryPrimitives.WriteInt16LittleEndian(into[18..], QuantiseYaw(heading));
        // Eighths of a metre, clamped to one byte, so 31.875 m/s is the most that is sent. For
        // example, 3.3 m/s gives 26, which reads back as 3.25.
        into[20] = (byte)Mathf.Clamp(Mathf.RoundToInt(animal.Speed * 8f), 0, 255);
        // Kind is a single byte on the wire, so only rows 0 to 255 of CrowdSpecies reach a client
        // intact.
        into[21] = (byte)species;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void CrowdStates(byte[] packed)
    {
        // A length that is not a whole number of entries is dropped outright. The transfer is
        // unreliable, so a lost packet just leaves replicas at their last state until they are
        // forgotten.
        if (!FromHost() || packed.Length % CrowdEntrySize != 0) return;
        ulong now = Time.GetTicksMsec();
        for (int at = 0; at < packed.Length; at += CrowdEntrySize)
            ReadCrowdEntry(packed.AsSpan(at, CrowdEntrySize), now);
    }

    // Decodes one entry written by WriteCrowdEntry; changes nothing.
    public static CrowdEntry DecodeCrowdEntry(ReadOnlySpan<byte> entry)
    {
        int id = BinaryPrimitives.ReadInt32LittleEndian(entry);
        int kind = entry[21];
        var position = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(entry[4..]),
        BinaryPrimitives.ReadSingleLittleEndian(entry[8..]),
        BinaryPrimitives.ReadSingleLittleEndian(entry[12..]));
        float yaw = RestoreYaw(BinaryPrimitives.ReadInt16LittleEndian(entry[16..]));
        float heading = RestoreYaw(BinaryPrimitives.ReadInt16LittleEndian(entry[18..]));
        return new CrowdEntry(id, kind, position, yaw, heading, entry[20] / 8f);
    }

    private void ReadCrowdEntry(ReadOnlySpan<byte> bytes, ulong now)
    {
        var e = DecodeCrowdEntry(bytes);
        int id = e.Id, k = e.Species;
        // An unknown row, an animal this client already has a body for, or a replica already dead.
        if (k >= CrowdSpecies.Length
            || _animals.TryGetValue(id, out var body) && body.Body != null
            || _crowdReplicas.TryGetValue(id, out var previous) && previous.IsDead) return;
        var at = e.Position;
        if (!_crowdReplicas.TryGetValue(id, out var animal))
            _crowdReplicas[id] = animal = new AnimalRecord { Id = new AnimalId(id), Species = CrowdSpecies[k],
                Home = at, Herd = 0, Goal = at };
        animal.Position = at;
        animal.Yaw = e.Yaw;
        animal.Speed = e.Speed;
        // Rebuilds the travel direction from the heading. Heading 0 gives (0, 0, -1) times speed,
        // matching WriteCrowdEntry's Atan2(-x, -z).
        animal.Desired = new Vector3(-Mathf.Sin(e.Heading), 0f, -Mathf.Cos(e.Heading)) * e.Speed;
        // This stamp is what ForgetCrowd measures staleness from.
        animal.TickedAtMs = now;
    }

    /// <summary>
    /// Only bodiless crowd animals are announced, to every peer. CallLocal is false, so the host
    /// doesn't run CrowdDied itself.
    /// </summary>
    private void CrowdKilled(AnimalRecord animal)
    { if (animal.Species.CrowdLooks > 0 && animal.Body == null && NetworkService.Instance.IsOnline) Rpc(MethodName.CrowdDied, animal.Id.Packed); }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void CrowdDied(int id) { if (FromHost() && _crowdReplicas.TryGetValue(id, out var animal))
    { animal.State = AnimalState.Dead; animal.Speed = 0f; animal.Desired = Vector3.Zero; animal.TickedAtMs = Time.GetTicksMsec() + CrowdDeadMs; } }

    private void ForgetCrowd()
    {
        if (_crowdReplicas.Count == 0) return;
        ulong now = Time.GetTicksMsec();
        _crowdGone.Clear();
        foreach (var (id, animal) in _crowdReplicas)
            if (now > animal.TickedAtMs && now - animal.TickedAtMs > CrowdForgetMs
                        || _animals.TryGetValue(id, out var body) && body.Body != null)
                _crowdGone.Add(id);
        // The same applies here, which is why ids are gathered into _crowdGone first.
        foreach (int id in _crowdGone) _crowdReplicas.Remove(id);
    }

    /// <summary>
    /// Post-increments count every candidate, in rank order. With maxLiving 2, the first two living
    /// animals get true and the third gets false. Corpses are capped separately.
    /// </summary>
    internal static bool TakesBody(bool dead, ref int living, ref int corpses, int maxLiving, int maxCorpses)
        => dead ? corpses++ < maxCorpses : living++ < maxLiving;

    /// <summary>The bodycap console command: set the most animal bodies at once — an integer in
    /// [0, 500], or "default" — and report what the cap is now. No arguments just reports.</summary>
    public static string BodyCapCommand(string[] args)
    {
        // "default" matches in any case. Any other argument that fails to parse, or falls outside
        // 0 to 500 inclusive, leaves MaxActive unchanged and returns the usage text.
        if (args.Length >= 1 && args[0].Equals("default", StringComparison.OrdinalIgnoreCase))
            MaxActive = DefaultMaxActive;
        else if (args.Length >= 1)
        {
            // The invariant culture makes parsing the same on every locale. A sign is accepted, so
            // "-1" parses and is then rejected by the range check.
            if (!int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cap)
                || cap is < 0 or > 500) return "Usage: bodycap [<0-500> | default]";
            MaxActive = cap;
        }
        return $"At most {MaxActive} animals have bodies at once" +
               (MaxActive == DefaultMaxActive ? " (the default)." : $" (default {DefaultMaxActive}).");
    }

    // Reads --bodycap=<value> from the command line's user arguments and applies it as the bodycap
    // command would.
    internal static void ReadBodyCapArgument()
    {
        // Only the first --bodycap= argument is used.
        if (Array.Find(OS.GetCmdlineUserArgs(), a => a.StartsWith("--bodycap=", StringComparison.Ordinal))
            is { } spec) GD.Print("[animals] " + BodyCapCommand([spec["--bodycap=".Length..]]));
    }

    /// <summary>The field of the running world, or null.</summary>
    public static AnimalField Current { get; private set; }

    /// <summary>Seconds since the process started; it only ever rises.</summary>
    public static double SpoorClock => Time.GetTicksMsec() / 1000.0;

    /// <summary>Whether the animal with this packed id is known here and not dead.</summary>
    public bool IsAlive(int packed) => _animals.TryGetValue(packed, out var a) && !a.IsDead;

    /// <summary>The session this field belongs to.</summary>
    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    public IReadOnlyCollection<AnimalRecord> Animals => _animals.Values;

    /// <summary>Body-bearing records.</summary>
    public int ActiveCount { get; private set; }

    /// <summary>How many streaming cells are populated.</summary>
    public int CellCount => _cells.Count;

    /// <summary>The ambience sampled from the animals (see Ambience).</summary>
    public Ambience Ambient => _ambient;

    /// <summary>Simulation cost: milliseconds spent per second.</summary>
    public double BrainMillisecondsPerSecond { get; private set; }

    public override void _Ready()
    {
        Current = this;
        ReadBodyCapArgument();
        NetworkService.Instance.PeerLeft += OnPeerLeft;
        _warm.Enqueue(Animal.WarmTypes);
        foreach (var species in AnimalDatabase.All)
            _warm.Enqueue(() => Animal.Warm(species, this, _warm));
        if (LaunchOptions.Headless) return;
        // The crowd's bake steps queue after the bodies' warm-ups.
        var renderer = new CrowdRenderer { Name = "CrowdRenderer", Field = this };
        AddChild(renderer);
        foreach (var species in AnimalDatabase.All)
            foreach (var step in CrowdBake.Steps(species, renderer)) _warm.Enqueue(step);
    }

    // Warm-up steps run at most three milliseconds a frame.
    public override void _Process(double delta)
    {
        // Processing stops once the queue is empty, so a step queued after that runs only if
        // processing is turned back on.
        if (_warm.Count == 0) { SetProcess(false); return; }
        ulong began = Time.GetTicksUsec();
        // The time is checked before each step, so at least one step runs each frame, and one slow
        // step can go past 3 ms.
        while (_warm.Count > 0 && (Time.GetTicksUsec() - began) / 1000.0 < WarmBudgetMs)
        {
            // A failing step is logged and dropped, and the rest of the queue still runs.
            try { _warm.Dequeue()(); }
            catch (Exception e) { GD.PrintErr("[animals] warm-up step failed: " + e.Message); }
        }
    }

    private void Begin()
    {
        _started = true;
        _animalSeed = RangeCells.SeedFor(Session.Runtime.Field.Seed);
        // The save slot: kills and displaced animals.
        _store = AnimalStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed), Today());
        if (_store.DeadCount > 0 || _store.MovedCount > 0)
            GD.Print($"[animals] this world remembers {_store.DeadCount} kill(s) and {_store.MovedCount} displaced animal(s)");
    }

    public override void _ExitTree()
    {
        // Stop the cell workers first and drop whatever they finished.
        _cellCancellation.Cancel();
        _cellCancellation.Dispose();
        _cellsInFlight.Clear();
        while (_realisedCells.TryDequeue(out _)) { }
        NetworkService.Instance.PeerLeft -= OnPeerLeft;
        if (_store != null)
        {
            // Live records are captured before saving, so current positions and kills reach the
            // disk.
            CaptureEverything();
            _store?.Save();
        }
        if (Current == this) Current = null;
    }

    /// <summary>Write the slot to disk now (also done on autosave and when the world is left).</summary>
    public void Save()
    {
        if (_store == null) return;
        CaptureEverything();
        _store?.Save();
    }

    public override void _Notification(int what)
    {
        // Losing focus also saves, in case the app is then closed without leaving the world.
        if (what == NotificationApplicationFocusOut && _store != null)
        {
            CaptureEverything();
            _store?.Save();
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        long profiled = LifeProfile.Begin();
        FieldPhysicsTick(delta);
        LifeProfile.End("FieldPhysics", profiled);
    }

    private void FieldPhysicsTick(double delta)
    {
        // Clients don't simulate. Every 30th physics tick they only prune crowd replicas that have
        // gone stale or now have a body.
        if (!IsAuthority) { if (++_crowdForgetTick % 30 == 0) ForgetCrowd(); return; }
        // Not running, or nothing built to run on yet.
        if (Session.Runtime == null || Session.State != GameSession.SessionState.Running
            || !Session.Runtime.IsSimulationLive) return;
        // The store is loaded lazily, on the first tick where the session is running and the
        // simulation is live.
        if (!_started) Begin();
        _tick++;
        ReadPlayers(delta);
        ExpireSounds();
        // Nobody here and nothing alive: nothing to do.
        if (_players.Count == 0 && _cells.Count == 0 && _animals.Count == 0) { BrainMillisecondsPerSecond = 0; _thinkMicros = 0; return; }
        _ambientIn -= delta;
        if (_ambientIn <= 0) { _ambientIn = 1.0; SampleAmbience(); }
        StreamCells();                             // bring in cells near players, let far ones go
        _sortIn -= delta;
        if (_sortIn <= 0)
        {
            _sortIn = SortInterval;
            // The full ranking runs every half second. In between, interest is only resynced when
            // it has been marked dirty.
            RebuildActiveSet();
        }
        else if (_interestDirty)
        {
            SyncInterest();
        }
        ulong simulationBegan = Time.GetTicksUsec();
        TickDrowsy(delta);
        TickBossHazards((float)delta);
        // Only TickDrowsy and the boss hazards count towards the simulation cost.
        _thinkMicros += Time.GetTicksUsec() - simulationBegan;
        _costIn -= delta;
        if (_costIn <= 0)
        {
            _costIn = 1.0;
            // For example, 4,200 µs gathered over the second reads as 4.2 ms.
            BrainMillisecondsPerSecond = _thinkMicros / 1000.0;   // one second's microseconds, as milliseconds
            _thinkMicros = 0;
        }
        _sweepIn -= delta;
        if (_sweepIn <= 0) { _sweepIn = 1.0; SweepCorpses(); }
        Broadcast((float)delta);
        BroadcastCrowd((float)delta);
        // Autosave, written in the background.
        _saveIn -= delta;
        if (_saveIn <= 0)
        {
            _saveIn = AutosaveInterval;
            CaptureEverything();
            using (SafeFile.BackgroundWrites())
                _store?.Save();
        }
    }

    // ---- aggregation: who lives where right now -----------------------------------------------------

    private void StreamCells()
    {
        // Drain finished generation jobs — at most one per frame, so a worker with several results
        // queued up doesn't make this frame do all of that work back to back. Anything still queued
        // simply waits for a later frame.
        if (Interlocked.Exchange(ref _cellWorkerFailure, null) is { } workerFailure)
            GD.PushError("[animals] cell worker failed: " + workerFailure);
        int drained = 0;
        // At most one finished cell is committed per frame. Discarded results don't count against
        // that.
        while (drained < CellsPerFrame && _realisedCells.TryDequeue(out var realised))
        {
            _cellsInFlight.Remove(realised.Key);
            var (cellX, cellZ) = UnpackCell(realised.Key);
            // The cell was already taken out of _cellsInFlight above, even when its result is
            // dropped here, so it can be requested again later.
            if (_cells.ContainsKey(realised.Key) || DistanceToCell(cellX, cellZ) > ForgetRadius)
                continue;                                    // already there, or too far now
            CommitRealisedCell(realised.Key, realised.Animals);
            drained++;
        }

        // Dispatch new generation jobs: one a frame, with at most two in flight.
        int dispatchBudget = Math.Min(1, MaxCellsInFlight - _cellsInFlight.Count);
        if (dispatchBudget > 0)
        {
            // Everything the worker needs is read here on the main thread and captured, so the
            // task touches no fields except the result queue and the failure slot.
            var surface = Session.Runtime.Surface;
            int seed = _animalSeed;
            double now = global::Zalteno.Core.World.Persistence.Catchup.Now;
            var cancellationToken = _cellCancellation.Token;
            foreach (var player in _players)
            {
                if (dispatchBudget == 0) break;
                var (playerX, playerZ) = RangeCells.At((float)player.X, (float)player.Z);
                // The ceiling of 1.640625 is 2, so a 5 by 5 block of cells around the player's
                // cell is considered. SimulateRadius then drops the far ones.
                int reach = Mathf.CeilToInt(1.640625f);
                for (int dz = -reach; dz <= reach && dispatchBudget > 0; dz++)
                {
                    for (int dx = -reach; dx <= reach && dispatchBudget > 0; dx++)
                    {
                        int cellX = playerX + dx, cellZ = playerZ + dz;
                        long key = CellKey(cellX, cellZ);
                        if (_cells.ContainsKey(key) || _cellsInFlight.Contains(key)
                            || DistanceToCell(cellX, cellZ) > SimulateRadius)
                            continue;
                        // A cell's generated fauna follows the pressure field's multiplier; full
                        // pressure where there is no pressure field.
                        float cellPressure = PressureField.Current?.AtCell(cellX, cellZ, now) ?? 1f;
                        // The cell is marked in flight before the task starts, so neither this
                        // loop nor a later frame dispatches it twice.
                        _cellsInFlight.Add(key);
                        dispatchBudget--;
                        // Each cell gets its own throwaway list and enqueues it (or, on failure, an
                        // empty one) exactly once, so a failed roll never strands its cell in flight.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                var rolled = new List<AnimalRecord>();
                                if (!cancellationToken.IsCancellationRequested)
                                {
                                    RangeCells.Realise(surface, seed, cellX, cellZ, rolled, cellPressure);
                                    _realisedCells.Enqueue(new(key, rolled));
                                }
                            }
                            catch (Exception e) { Interlocked.Exchange(ref _cellWorkerFailure, e.ToString()); _realisedCells.Enqueue(new(key, [])); }
                        }, cancellationToken);
                    }
                }
            }
        }

        // Cells beyond ForgetRadius are put away; the gap between SimulateRadius and ForgetRadius
        // keeps a player at the edge from churning cells in and out.
        ReleaseDistantCells();
    }

    // Generate one cell's population synchronously — what the worker path above does, on this thread.
    private void RealiseCell(int cellX, int cellZ)
    {
        var rolled = new List<AnimalRecord>();
        float pressure = PressureField.Current?.AtCell(cellX, cellZ, global::Zalteno.Core.World.Persistence.Catchup.Now) ?? 1f;
        RangeCells.Realise(Session.Runtime.Surface, _animalSeed, cellX, cellZ, rolled, pressure);
        CommitRealisedCell(CellKey(cellX, cellZ), rolled);
    }

    // Apply the save to a cell's freshly generated animals (dead ones dropped, moved ones put back
    // where they were), add the cell's kept spawns, and register the cell.
    private void CommitRealisedCell(long key, List<AnimalRecord> rolled)
    {
        var kept = new List<AnimalRecord>(rolled.Count);
        foreach (var animal in rolled)
        {
            if (_store != null && _store.IsDead(animal.Id)) continue;     // recorded dead: gone for good
            // Saved state is applied before the camp check, so a moved animal is judged at its
            // saved spot, not its generated one.
            if (_store != null && _store.TryGet(animal.Id, out var saved))
            {
                animal.Position = saved.Position;
                animal.Yaw = saved.Yaw;
                // A saved animal never comes back with less than 1 health.
                animal.Health = Mathf.Clamp(saved.Health, 1f, animal.Species.MaxHealth);
                // The goal is reset to the restored position, so the animal doesn't head back to
                // its generated spot.
                animal.Goal = saved.Position;
                Wake(animal, saved);
            }
            // Generated animals within 45 m of a camp are not kept.
            if (CampSites.Covers(Session.Runtime.Field, (float)animal.Position.X, (float)animal.Position.Z,
                CampBirthMargin)) continue;
            // This stamp is set when the record is registered.
            animal.TickedAtMs = Time.GetTicksMsec();
            _animals[animal.Id.Packed] = animal;
            kept.Add(animal);
        }
        // Kept spawns are added after the generated animals, and an id already registered is
        // skipped, so a generated animal takes precedence.
        RestoreScripted(key, kept);
        _cells[key] = kept;
        _drowsyDirty = true;
    }

    // An animal saved awake comes back alert, with a pending wake and its last known spot; one saved
    // bedded only gets its fatigue back.
    private static void Wake(AnimalRecord animal, in AnimalOverride saved)
    {
        animal.Fatigue = saved.Fatigue;                 // sleep debt
        if (saved.Awake == AnimalState.Idle) return;
        animal.PendingWake = new(saved.Awake, saved.LastKnown);   // honoured at a later physics tick
        animal.PendingWakeWaited = 0f;
        animal.State = AnimalState.Alert;
        animal.StateTimer = 8f;
        animal.LastKnown = saved.LastKnown;
    }

    // Put back the cell's kept spawns: animals the save holds that no cell generates. One already
    // present, or whose species no longer exists, is skipped.
    private void RestoreScripted(long key, List<AnimalRecord> kept)
    {
        if (_store == null || _store.ScriptedCount == 0) return;
        var (cellX, cellZ) = UnpackCell(key);
        _scriptedScratch.Clear();
        _store.ScriptedIn(cellX, cellZ, _scriptedScratch);
        foreach (var entry in _scriptedScratch)
        {
            if (_animals.ContainsKey(entry.Packed))
                continue;                               // never twice
            if (!AnimalDatabase.Has(entry.State.Species)) continue;
            var species = AnimalDatabase.Get(entry.State.Species);
            var animal = new AnimalRecord
            {
                Id = new AnimalId(entry.Packed), Species = species, Home = entry.Home, Herd = -1,
                Position = entry.State.Position, Yaw = entry.State.Yaw, Goal = entry.State.Position,
                Toughness = entry.Toughness, BossArchetype = entry.Archetype, BossTier = entry.BossTier,
                BossPhase = entry.BossPhase, TickedAtMs = Time.GetTicksMsec(),
                // A kept spawn comes back already risen, and stays kept.
                HasRisen = true, Persists = true,
            };
            // The floor is 1, and the ceiling is whichever is larger of MaxHealth and the saved
            // health. With MaxHealth 100, a saved 140 stays 140 and a saved 0 becomes 1.
            animal.Health = Mathf.Clamp(entry.State.Health, 1f, Mathf.Max(animal.MaxHealth, entry.State.Health));
            Wake(animal, entry.State);
            _animals[animal.Id.Packed] = animal; kept.Add(animal);
        }
        if (_scriptedScratch.Count > 0)
            GD.Print($"[animals] {_scriptedScratch.Count} kept spawn(s) back in cell {cellX},{cellZ}");
    }

    // Put away every cell now beyond ForgetRadius: each animal in it is remembered in the store,
    // loses its body and leaves the registry.
    private void ReleaseDistantCells()
    {
        List<long> gone = null;
        foreach (var (key, animals) in _cells)
        {
            var (cellX, cellZ) = UnpackCell(key);
            if (DistanceToCell(cellX, cellZ) <= ForgetRadius) continue;
            (gone ??= []).Add(key);
            foreach (var animal in animals)
            {
                Remember(animal);
                Deactivate(animal);
                _animals.Remove(animal.Id.Packed);
            }
        }
        if (gone == null) return;
        _drowsyDirty = true;
        // Cells are removed after the loop, because a Dictionary can't change while it is being
        // enumerated.
        foreach (var key in gone) _cells.Remove(key);
    }

    // Which animals should be a body right now (nearest first, within ActiveRadius to get one and
    // ReleaseRadius to keep one, up to the body budgets and one new body a pass) and which stay records.
    private void RebuildActiveSet()
    {
        _ranked.Clear();
        // While the local player moves faster than 32 or flies higher than 45, animals without a
        // body measure distance without that player, so it doesn't pull in bodies. Animals that
        // already have a body still count every player, so they aren't dropped.
        bool trailing = !LaunchOptions.Headless && (TravelDetail.Speed > 32f || TravelDetail.Height > 45f);
        long localPeerId = NetworkService.Instance.LocalPeerId;
        foreach (var animal in _animals.Values)
        {
            float d = animal.IsActive || !trailing
                ? DistanceToNearestPlayer(animal.Position)
                : DistanceToNearestActivatingPlayer(animal.Position, localPeerId);
            animal.NearestPlayer = d;
            // A record keeps its body out to ReleaseRadius but only gains one within ActiveRadius.
            float radius = animal.IsActive ? ReleaseRadius : ActiveRadius;   // hysteresis: easier to stay than to become
            if (d <= radius) _ranked.Add((d, animal));
            else Deactivate(animal);
        }
        // Nearest first, so when the budgets run out it is the farthest animals that stay records.
        _ranked.Sort(static (a, b) => a.Distance.CompareTo(b.Distance));

        _active = 0;
        int newlyActivated = 0;
        bool more = false;
        int living = 0, corpses = 0;
        for (int i = 0; i < _ranked.Count; i++)
        {
            if (TakesBody(_ranked[i].Animal.IsDead, ref living, ref corpses, MaxActive, MaxCorpseBodies))
            {
                var animal = _ranked[i].Animal;
                if (animal.IsActive) _active++;
                else if (newlyActivated < MaxActivationsPerTick) { Activate(animal); newlyActivated++; _active++; }
                else more = true;  // over the frame budget: stays a record this pass
            }
            else Deactivate(_ranked[i].Animal);
        }
        if (more)
        {
            // More bodies are waiting: come back sooner than the regular half second.
            double backlog = TravelDetail.Speed > 18f ? 0.15 : 0.05;
            // Min means a backlog only ever brings the next rebuild sooner: 0.15 s while
            // travelling faster than 18, 0.05 s otherwise.
            _sortIn = Math.Min(_sortIn, backlog);
        }

        _ranked.Clear();
        _nearCrowd.Clear();
        foreach (var animal in _animals.Values)
            if (!animal.IsActive && !animal.IsDead && animal.Species.CrowdLooks > 0
                && animal.NearestPlayer <= NearCrowdRange)
                _nearCrowd.Add(animal);
        SyncInterest();
    }

    private float DistanceToNearestActivatingPlayer(Vector3 point, long skipPeer)
    {
        float nearest = float.MaxValue;
        float x = (float)point.X, z = (float)point.Z;
        // The skipped peer (travelling fast or high) does not pull bodies in.
        for (int i = 0; i < _players.Count; i++)
        {
            // Players beyond the end of _playerPeers are never skipped.
            if (i < _playerPeers.Count && _playerPeers[i] == skipPeer) continue;
            var player = _players[i];
            float dx = (float)player.X - x, dz = (float)player.Z - z;
            nearest = Mathf.Min(nearest, dx * dx + dz * dz);
        }
        // With no players counted, the result is float.MaxValue, which is beyond any radius.
        return nearest == float.MaxValue ? float.MaxValue : Mathf.Sqrt(nearest);
    }

    private void Activate(AnimalRecord animal)
    {
        if (animal.IsActive) return;
        // Out of buildings and onto the ground before the body is built.
        animal.Position = OutOfBuildings(animal.Position, animal.Species.BodyRadius);
        animal.Position = new Vector3(animal.Position.X,
            Session.Runtime.HeightAt((float)animal.Position.X, (float)animal.Position.Z),
            animal.Position.Z);
        BeginRise(animal);
        ulong began = Time.GetTicksUsec();
        var body = Animal.Create(animal, IsAuthority);
        animal.Body = body;
        ulong built = Time.GetTicksUsec();
        AddChild(body);
        StreamFade.In(body);
        if (Animal.TraceSpawn) GD.Print($"SPAWNTRACE {animal.Species.Id} {body.Name}: create {(built - began) / 1000.0:0.0} ms, " +
            $"enter tree {(Time.GetTicksUsec() - built) / 1000.0:0.0} ms");
        ActiveCount++;
        animal.WireCache = null;
        _activeRecords.Add(animal);
        _drowsyDirty = true;
        // Peers within 140 m are shown the new body now.
        foreach (var (peer, perception) in _views)
            if (FlatSquaredToPeer(peer, animal.Position) <= 19600f)
                ShowTo(peer, perception, animal);
    }
}
