using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.World.Building;

/// <summary>
/// One world's worth of built structures: the server's ledger of every
/// placed piece, kept as chunk-grouped records whether or not their geometry
/// exists right now, and the nodes that give them geometry.
///
/// <see cref="IsDynamicPiece"/> pieces — doors, stations, storage, hedges
/// and claim totems — keep their own node always. Everything else is the
/// static ledger, grouped by chunk.
/// </summary>
public sealed partial class BuildField : Node
{
    public const string RespawnTag = "respawn";
    public const float DismantleRefund = 0.9f;
    public const float BreakRefund = 0.8f;
    public const float TentReach = 4f;
    private const float HangTolerance = 0.05f;
    public const string RepairStation = "workbench";
    public const float RepairReach = 6f;

    /// <summary>Client-side ghost preview: hide the targeted piece.</summary>
    private (int id, ushort shown, ushort committed)? _paintPreview;

    public const float DoorReach = 4f;
    public const string NodeName = "Buildings";
    public const float PlaceReach = 7.5f;
    public const float GroundMaterialReach = 8f;

    /// <summary>
    /// Frame time the per-frame piece work may take at most. Spawning a
    /// piece is a scene instantiate, a persisted-paint application and a
    /// collider parent, so a backlog is spread over frames instead of
    /// stalling one.
    /// </summary>
    private const long SpawnBudgetUsec = 2000;

    private const double AutosaveInterval = 30;
    private const double CollapseStepSeconds = 0.12;

    /// <summary>Pieces within this of a focus stream in.</summary>
    public const float StreamInRadius = 240f;
    public const float StreamOutRadius = 280f;
    private const float ChunkHalfDiag = 23f;
    private const float RestreamDistance = 16f;
    private const int MaxSpawnsPerFrame = 6;
    private const int MaxChunksPerFrame = 2;
    private const float LocalCheckRadius = 6f;

    /// <summary>
    /// What sits taller than this is not ground any body walks on — a camp
    /// roof over a stream cell, a terrace ring chest-high.
    /// </summary>
    private const float ClearGroundMaxHeight = 2.5f;

    /// <summary>
    /// A panel that reaches this high at the end it charges from barely finds
    /// the sky from the ground, whatever roof or leaf is overhead.
    /// </summary>
    private const float PanelFaceHeight = 0.45f;
    public const string BatteryTag = "battery";

    /// <summary>Daylight under a solid roof — the same figure the assay panel reads.</summary>
    public const float RoofedSkyLight = 0.1f;

    /// <summary>Low sun past a wall's upper edge — a strip across the panel's reach.</summary>
    public const float WallShadedLight = 0.25f;

    /// <summary>Sun past a tree's foliage — a wide broken shadow.</summary>
    public const float TreeShadedLight = 0.25f;

    /// <summary>
    /// A leaf crown lets this much daylight through per unit of its height
    /// between the panel and the sky.
    /// </summary>
    public const float TreeCrownTransmission = 0.45f;
    private const float SolarShadeReach = 6f;
    private const float SolarWallShadeReach = 12f;
    private const float SolarTreeShadeReach = 24f;

    /// <summary>Seconds between the host's solar checks, unscaled.</summary>
    private const double SolarStepInterval = 5.0;
    private static SphereMesh _lampMesh;
    private static StandardMaterial3D _lampMaterial;
    public const float ChestReach = 4f;

    /// <summary>Stockpile scans run this often — a 4 m walk-away check needs nothing finer.</summary>
    private const double ChestCheckInterval = 0.5;

    private BuildChunkRenderer _chunks;
    private bool _fullSolveNeeded;

    private BuildStore _store;
    private CampStoreFile _campStoreFile;
    private double _clock;
    private bool _started;

    /// <summary>
    /// Store ids are negative so they never meet a piece's chest id, and 0 means no store open.
    /// Teams 1 to 3 map to -1 to -3; personal stores map to -11 to -13.
    /// </summary>
    public static int TeamStoreId(int campTeam) => -campTeam;

    public static int PersonalStoreId(int campTeam) => -(10 + campTeam);

    public static bool IsCampStoreId(int id) => id < 0;

    /// <summary>
    /// Every id at or below -10 counts as personal, so this test must run before any team-store
    /// reading of an id.
    /// </summary>
    public static bool IsPersonalStoreId(int id) => id <= -10;

    /// <summary>
    /// This inverts both id schemes: -2 gives team 2, and -12 gives -(-12) - 10 = 2. Any id above
    /// -10 is read as a team store.
    /// </summary>
    public static int CampOfStoreId(int id) => id > -10 ? -id : -id - 10;

    /// <summary>
    /// Open a tent's store. The request goes to the authority, which decides
    /// whether the asker may be in there and serves the contents over.
    /// </summary>
    public void RequestOpenCampStore(int campTeam)
    {
        if (IsAuthority)
            ServerOpenCampStore(Multiplayer.GetUniqueId(), campTeam);
        else
            RpcId(1, MethodName.SubmitOpenCampStore, campTeam);
    }

    private void LoadCampStores() =>
        _campStoreFile = CampStoreFile.LoadFrom(Zalteno.Core.App.UserPaths.World(
            Session.WorldPresetId, Session.WorldSeed));

    /// <summary>Rewrite the camp file from the live contents, in full.</summary>
    private void SaveCampStores()
    {
        // Items are copied to arrays here, so the file gets a snapshot of the contents.
        _campStoreFile?.Save(
            _teamStores.Select(pair => (pair.Key, pair.Value.Items.ToArray())),
            _personalStores.Select(pair => (pair.Key, pair.Value.Items.ToArray())));
    }

    /// <summary>
    /// The items of a store — a team's, or the personal store under an
    /// account key — restored from the camp profile on first use.
    /// </summary>
    public Inventory CampStoreContents(int campTeam, string personalKey = null) =>
        personalKey != null ? PersonalSectionByKey(personalKey)?.Items : TeamSection(campTeam)?.Items;

    /// <summary>AUTHORITY: let this peer hold a camp's store open.</summary>
    public bool ServerOpenCampStore(long peer, int campTeam)
    {
        if (!IsAuthority || BagOf(peer) is not { } bag
            || !Session.Bodies.TryGetValue(peer, out Node3D body) || !TryCamp(campTeam, out CampSite camp))
            return false;
        // Squared distances avoid a square root. A reach of 4 m compares against 16.
        if (body.GlobalPosition.DistanceSquaredTo(CampSites.Tent(camp)) > TentReach * TentReach)
            return false;
        // A tent is its team's to open.
        if (!CampSites.Admits(camp.Team, Session.Teams.TeamOf(peer), Session.Teams.Rules.Teams))
        {
            bag.TellAboutChest("This tent belongs to " + SessionRules.TeamName(camp.Team) + ".");
            return false;
        }
        CampSection section = TeamSection(camp.Team);
        if (section == null) return false;

        // Both sections: the shared store and the player's own — any other
        // open store is closed first.
        int teamId = TeamStoreId(camp.Team);
        int personalId = PersonalStoreId(camp.Team);
        // A bag holds at most one chest and one personal store. Anything else open is closed
        // before this tent's pair is attached.
        if (bag.OpenChestId != 0 && bag.OpenChestId != teamId)
            ServerCloseChest(peer, bag.OpenChestId);
        if (bag.OpenPersonalId != 0 && bag.OpenPersonalId != personalId)
            ServerCloseChest(peer, bag.OpenPersonalId);
        AttachSection(peer, bag, teamId, section);

        // The personal store: one per character, whoever the camp is — opening
        // it at someone else's tent still finds yours, contents in place.
        CampSection personal = PersonalSection(peer);
        // A peer with no character key still gets the team store, and the call still returns true.
        if (personal != null)
            AttachSection(peer, bag, personalId, personal);
        return true;
    }

    /// <summary>Give a store to a peer's bag: note the viewer and show the items at once.</summary>
    private void AttachSection(long peer, Zalteno.Core.Items.PlayerInventory bag, int id, CampSection section)
    {
        section.Viewers.Add(peer);
        bag.AttachChest(id, section.Items);
        // The host's bag was attached just above. A remote peer gets the full contents right away
        // so its view starts filled.
        if (peer != Multiplayer.GetUniqueId())
            RpcId(peer, MethodName.ChestOpened, id, section.Items.ToArray());
    }

    /// <summary>The section a store id names, or null if there is none.</summary>
    private CampSection SectionFor(long peer, int id) =>
        IsPersonalStoreId(id) ? PersonalSection(peer) : TeamSection(CampOfStoreId(id));

    /// <summary>A store is kept open as long as its viewer still stands by its tent.</summary>
    private bool CampStoreStillOpen(long peer, int id)
    {
        CampSection section = SectionFor(peer, id);
        // Reach and team admission are checked again on every scan. Walking away or changing team
        // closes the store, not only closing it by hand.
        return section != null && section.Viewers.Contains(peer)
            && TryCamp(CampOfStoreId(id), out CampSite camp)
            && Session.Bodies.TryGetValue(peer, out Node3D body)
            && body.GlobalPosition.DistanceSquaredTo(CampSites.Tent(camp)) <= TentReach * TentReach
            && CampSites.Admits(camp.Team, Session.Teams.TeamOf(peer), Session.Teams.Rules.Teams);
    }

    /// <summary>
    /// A camp contents array changed: fan it to every OTHER viewer of that
    /// store, under the chest id each viewer opened it as — a team store can
    /// only be open as the team chest.
    /// </summary>
    private void CampStoreEdited(int id, long editor)
    {
        CampSection section = SectionFor(editor, id);
        if (section == null) return;
        Godot.Collections.Array arr = section.Items.ToArray();
        long host = Multiplayer.GetUniqueId();
        foreach (long viewer in section.Viewers)
        {
            // A personal store is the same section wherever it is opened, but each viewer knows it
            // under the id of the tent they used. So each viewer's own OpenPersonalId is sent
            // back, and a viewer whose bag shows none is skipped.
            int node = IsPersonalStoreId(id)
                ? BagOf(viewer)?.OpenPersonalId ?? 0
                : id;
            // The host's bag shares the section's Inventory itself, so it needs no message. A
            // viewer with no body is no longer in the session.
            if (viewer != host && node != 0 && Session.Bodies.ContainsKey(viewer))
                RpcId(viewer, MethodName.ChestContentsChanged, node, arr);
        }
    }

    /// <summary>Check every viewer of every store, dropping those whose bag moved on.</summary>
    private void StepCampStores()
    {
        foreach ((int team, CampSection section) in _teamStores)
            foreach (long viewer in section.Viewers.ToArray())
                ServerChestStillOpen(viewer, TeamStoreId(team));
        foreach (CampSection section in _personalStores.Values)
            foreach (long viewer in section.Viewers.ToArray())
            {
                int node = BagOf(viewer)?.OpenPersonalId ?? 0;
                // The bag no longer holds any personal store. The section drops the viewer itself
                // so it stops receiving edits.
                if (IsPersonalStoreId(node))
                    ServerChestStillOpen(viewer, node);
                else
                    section.Viewers.Remove(viewer); // the bag moved on under us
            }
    }

    /// <summary>The authority's record of a camp, for an open request.</summary>
    private bool TryCamp(int campTeam, out CampSite camp)
    {
        camp = default;
        WorldRuntime world = WorldRuntime.Current;
        if (world == null) return false;
        foreach (CampSite site in CampSites.Of(world.Field))
            if (site.Team == campTeam) { camp = site; return true; }
        return false;
    }

    /// <summary>The team's shared store, restored from the camp profile on first use.</summary>
    private CampSection TeamSection(int campTeam)
    {
        // Only teams 1 to 3 have stores. This keeps team ids within -1 to -3 and personal ids
        // within -11 to -13.
        if (campTeam is < 1 or > 3) return null;
        if (!_teamStores.TryGetValue(campTeam, out CampSection section))
        {
            section = new CampSection(Restored(
                96,
                _campStoreFile?.Teams.GetValueOrDefault(campTeam), $"camp {campTeam} team store"));
            _teamStores[campTeam] = section;
        }
        return section;
    }

    /// <summary>
    /// A peer's personal store — the store under the character's account key,
    /// not the peer — null if they have no player or character id.
    /// </summary>
    private CampSection PersonalSection(long peer)
    {
        GameHost host = Session.Host;
        // The store is keyed by player and character, not by peer. A character who rejoins under a
        // new peer id finds the same store, and a session without both ids gets none.
        if (host == null || !host.TryGetPlayer(peer, out PlayerSession who) || who.PlayerId.Length <= 0
            || who.CharacterId.Length <= 0)
            return null;
        return PersonalSectionByKey(PlayerStore.Key(who.PlayerId, who.CharacterId));
    }

    /// <summary>A store by account key, restored from the camp profile on first use.</summary>
    private CampSection PersonalSectionByKey(string key)
    {
        if (key.Length == 0) return null;
        if (!_personalStores.TryGetValue(key, out CampSection section))
        {
            // Personal stores have 48 slots and team stores have 96. Saved contents that no longer
            // fit are reported by Restored.
            section = new CampSection(Restored(48,
                _campStoreFile?.Personal.GetValueOrDefault(key), $"personal store {key}"));
            _personalStores[key] = section;
        }
        return section;
    }

    /// <summary>
    /// Make a store out of the saved contents, keeping each item in its slot
    /// where it fits and saying so when a smaller layout has to drop something.
    /// </summary>
    private static Inventory Restored(int slots, Godot.Collections.Array saved, string what)
    {
        Inventory inv = new Inventory(slots, "tent store");
        if (saved == null)
            return inv;

        Inventory back = new Inventory(saved.Count, $"saved {"tent store"}");
        back.ApplyArray(saved);
        for (int i = 0; i < back.Size; i++)
        {
            ItemStack stack = back[i];
            if (stack == null)
                continue;
            // An item keeps its saved slot if that slot still exists and is empty. Otherwise it
            // goes to the first free place, and whatever Add cannot place is lost with a log line.
            // For example, a 96-slot save restored into 48 slots keeps slots 0 to 47 where they
            // were and packs the rest into the gaps.
            if (i < slots && inv[i] == null)
                inv[i] = stack;
            else if (inv.Add(stack) > 0)
                GD.PrintErr($"[build] {what} has fewer slots than it was saved with; {stack.Label} lost");
        }
        return inv;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable, CallLocal = false)]
    private void SubmitOpenCampStore(int campTeam)
    {
        if (IsAuthority)
            ServerOpenCampStore(Multiplayer.GetRemoteSenderId(), campTeam);
    }

    public static event Action<string, Vector3> PieceSpawned;
    public static event Action<long, bool, bool> SettlementDoorChanged;

    public Node3D Target { get; set; }

    /// <summary>The field of the current play session, or null.</summary>
    public static BuildField Current { get; private set; }

    public required GameSession Session { get; init; }

    public bool IsAuthority => Session.IsAuthority;

    public IReadOnlyCollection<BuildPiece> Pieces => _pieces.Values;

    public BuildChunkRenderer Chunks => EnsureChunkRenderer();

    public int TotalCount => _records.Count;

    public IEnumerable<BuildRecord> Records => _records.Values;

    public int RecordsVersion { get; private set; }

    /// <summary>Pieces that always own a node: doors, stations, storage, hedges and claim totems.</summary>
    public static bool IsDynamicPiece(ItemDefinition item) =>
        BuildKinds.IsDoor(BuildKinds.Of(item)) || item.IsStation || item.StorageSlots > 0
        || Hedge.Is(item) || ClaimField.IsTotem(item.Id);

    public static bool IsBuildCollider(GodotObject collider) =>
        collider is BuildPiece or BuildChunkBody;

    public bool Contains(int pieceId) => _records.ContainsKey(pieceId);

    public bool TryGetRecord(int pieceId, out BuildRecord record) =>
        _records.TryGetValue(pieceId, out record);

    /// <summary>The piece a collision hit, whether a live node or a shape of a chunk body.</summary>
    public bool TryResolveCollider(GodotObject collider, int shapeIndex, out int pieceId, out BuildRecord record)
    {
        if (collider is BuildPiece piece)
        {
            pieceId = piece.PieceId;
            return _records.TryGetValue(pieceId, out record);
        }
        if (collider is BuildChunkBody body && body.PieceOfShape(shapeIndex, out pieceId))
            return _records.TryGetValue(pieceId, out record);
        pieceId = 0;
        record = default;
        return false;
    }

    public void PredictDown(int pieceId) => _chunks?.PredictDown(pieceId);

    private BuildChunkRenderer EnsureChunkRenderer()
    {
        // Created lazily, so Chunks works even before _Ready.
        if (_chunks == null)
        {
            _chunks = new BuildChunkRenderer { Name = "BuildChunks" };
            AddChild(_chunks);
        }
        return _chunks;
    }

    public override void _Ready()
    {
        Current = this;
        EnsureChunkRenderer();
        TownDamageField.PieceChanged += OnTownPieceChanged;
        if (!LaunchOptions.Headless)
            AddChild(new BaseProxies { Name = "BaseProxies", Field = this });
    }

    public override void _ExitTree()
    {
        // The event is static, so it must be unhooked or it keeps calling into a freed node.
        TownDamageField.PieceChanged -= OnTownPieceChanged;
        FoliageClearings.Clear();

        if (_store != null)
        {
            CapturePieces();
            _store.Save();
            SaveCampStores();
        }

        // A newer field may already have replaced this one as Current.
        if (Current == this)
            Current = null;
    }

    /// <summary>
    /// Force an immediate write. This field saves itself every 30 seconds once
    /// ticking; this writes pieces and camp stores now.
    /// </summary>
    public void Save()
    {
        if (_store != null)
        {
            CapturePieces();
            _store.Save();
            SaveCampStores();
        }
    }

    public override void _Notification(int what)
    {
        // Write everything when the window is asked to close.
        if (what == NotificationWMCloseRequest && _store != null)
        {
            CapturePieces();
            _store.Save();
            SaveCampStores();
        }
    }

    public override void _Process(double delta)
    {
        // Streaming is presentation, and it runs on every peer: each machine
        // renders around itself. The re-stream runs only once a focus has
        // actually moved.
        List<Vector3> foci = GetFoci();
        // Streaming runs before the authority gate, so clients stream around their own foci too.
        if (foci.Count > 0 && FociMoved(foci))
        {
            _streamedFoci.Clear();
            _streamedFoci.AddRange(foci);
            Restream(foci);
        }
        ProcessPendingSpawns();

        if (!IsAuthority || Session.Runtime == null
            || Session.State != GameSession.SessionState.Running) return;
        // Loading is deferred to the first running authority frame, when session and runtime are
        // ready.
        if (!_started) Begin();

        // A dedicated server with nobody home has nothing to animate and
        // nothing to save that has changed.
        if (LaunchOptions.Headless && Session.Bodies.Count == 0 && _collapsing.Count == 0) return;

        _clock += delta;
        StepCollapse();
        StepChests(delta);
        StepSolar(delta);

        _saveIn -= delta;
        if (_saveIn <= 0)
        {
            _saveIn = AutosaveInterval;
            CapturePieces();
            // The periodic save writes in the background. The exit and close paths write in the
            // foreground.
            using (SafeFile.BackgroundScope _ = SafeFile.BackgroundWrites()) { _store?.Save(); SaveCampStores(); }
        }
    }

    /// <summary>
    /// Read what was built, index it and restore its contents, then stream
    /// around the current foci and schedule the collapse check.
    /// </summary>
    private void Begin()
    {
        _started = true;
        _store = BuildStore.LoadFrom(
            Zalteno.Core.App.UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        LoadCampStores();
        // Piece ids are handed out fresh in restore order. Index i must therefore line up with
        // StorageAt(i), and ids are not stable across loads.
        for (int i = 0; i < _store.Restored.Count; i++)
        {
            BuildRecord record = _store.Restored[i];
            int id = _nextId++;
            IndexRecord(id, record);
            RestoreChest(id, record.ItemId, _store.StorageAt(i));
            if (ClaimField.IsTotem(record.ItemId))
                ClaimField.Current?.MatchRestored(id, record.Position);
        }
        // This runs after every totem has been matched, so claims are finished only once all
        // restored totems are known.
        ClaimField.Current?.FinishRestore();

        _fullSolveNeeded = true;
        RecordsVersion++;
        if (_store.Count > 0)
            GD.Print($"[build] restored {_store.Count} piece(s) from disk");

        // Open settlement doors are fired locally, then replayed to every peer in one call.
        foreach (long object_id in _store.OpenDoors)
        {
            _openSettlementDoors.Add(object_id);
            SettlementDoorChanged?.Invoke(object_id, true, true);
        }
        if (_openSettlementDoors.Count > 0)
            Rpc(MethodName.SettlementDoorsReplay, _openSettlementDoors.ToArray());

        List<Vector3> foci = GetFoci();
        if (foci.Count > 0)
        {
            _streamedFoci.Clear();
            _streamedFoci.AddRange(foci);
            Restream(foci);
        }
        ScheduleCollapse();
    }

    private void IndexRecord(int id, BuildRecord record)
    {
        _records[id] = record;
        _spatial.Add(id, record.Position);
        // A record whose item is no longer in the database stays in the ledger and the spatial
        // index, so it is still saved. It joins no other index.
        if (!ItemDatabase.Has(record.ItemId)) return;

        ItemDefinition item = ItemDatabase.Get(record.ItemId);
        // Doors get no box, so structure support never counts them as holding anything up.
        if (!BuildKinds.IsDoor(BuildKinds.Of(item)))
            _boxes[id] = BoxOf(item, record.Position, record.Yaw);
        if (item.IsStation) _stationIds.Add(id);
        if (item.IsSolarPanel) SetChargeLamp(id, record);
        if (item.Tags.Contains(RespawnTag))
            _respawnIds.Add(id);

        // Dynamic pieces return before chunk grouping, so a piece is in exactly one of the dynamic
        // set or the static chunk map.
        if (IsDynamicPiece(item))
        {
            _dynamicIds.Add(id);
            return;
        }
        Vector2I chunk = BuildChunkRenderer.ChunkOf(record.Position);
        if (!_staticByChunk.TryGetValue(chunk, out HashSet<int> ids))
            _staticByChunk[chunk] = ids = new HashSet<int>();
        ids.Add(id);
    }

    /// <summary>Drop a record from every index it joined, its charge lamp included.</summary>
    private void UnindexRecord(int id, BuildRecord record)
    {
        RemoveChargeLamp(id);
        _spatial.Remove(id);
        _boxes.Remove(id);
        _supports.Remove(id);
        _dirtySupportSeeds.Remove(id);
        _dynamicIds.Remove(id);
        _stationIds.Remove(id);
        _respawnIds.Remove(id);

        Vector2I chunk = BuildChunkRenderer.ChunkOf(record.Position);
        if (_staticByChunk.TryGetValue(chunk, out HashSet<int> ids))
        {
            ids.Remove(id);
            // Empty chunk sets are dropped, so every key in the map has at least one piece.
            if (ids.Count == 0)
                _staticByChunk.Remove(chunk);
        }
    }

    /// <summary>AUTHORITY: copy live node state (hp, door open) into the records.</summary>
    private void CapturePieces()
    {
        // Only live nodes hold changed health and door state. Records of pieces with no node
        // already hold their latest values. Every save path runs this before _store.Save.
        foreach (BuildPiece p in _pieces.Values)
        {
            if (!_records.TryGetValue(p.PieceId, out BuildRecord record))
                continue;
            _records[p.PieceId] = record with { Health = p.Health, Open = p.IsOpen };
        }
        _store?.Capture(_records.Select(pair => (pair.Value, StorageOf(pair.Key))));
        _store?.CaptureDoors(_openSettlementDoors);
    }

    /// <summary>A piece by id, or null. Live nodes first — never cache the result.</summary>
    public BuildPiece Find(int pieceId)
    {
        // A node can be freed when it streams out, and this call may spawn a new one. A cached
        // reference can therefore go stale.
        if (_pieces.TryGetValue(pieceId, out BuildPiece piece))
            return piece;
        // A dynamic piece with no live node: spawn it from its record.
        if (_records.TryGetValue(pieceId, out BuildRecord record)
            && ItemDatabase.Has(record.ItemId)
            && IsDynamicPiece(ItemDatabase.Get(record.ItemId)))
            return SpawnActiveDynamicPiece(pieceId, record);
        return null;
    }

    public bool HasStation(Vector3 position, string stationId, bool forBuilding = false)
    {
        // An empty station id means no station is needed.
        if (stationId.Length == 0) return true;
        // Walk the registered stations — the ledger of them, whether a live
        // node stands for each or not.
        foreach (int id in _stationIds)
        {
            if (!_records.TryGetValue(id, out BuildRecord record) || !ItemDatabase.Has(record.ItemId))
                continue;

            ItemDefinition item = ItemDatabase.Get(record.ItemId);
            if (item.StationId != stationId) continue;

            float radius = forBuilding ? item.StationBuildRange : item.StationRange;
            if (record.Position.DistanceSquaredTo(position) <= radius * radius)
                return true;
        }

        // A campfire-type work surface is also present at every established
        // camp.
        if (!forBuilding && stationId == "campfire" && WorldRuntime.Current is WorldRuntime world)
        {
            float reach = ItemDatabase.Has("campfire")
                ? ItemDatabase.Get("campfire").StationRange
                : 4f;
            float reachSq = reach * reach;
            foreach (CampSite camp in CampSites.Of(world.Field))
                if (camp.Fire.DistanceSquaredTo(position) <= reachSq)
                    return true;
        }
        return false;
    }

    public BuildPiece RespawnPieceNear(Vector3 point, float radius)
    {
        // Registered anchors only — the ledger of respawn-tagged pieces,
        // whether or not any node stands there right now.
        int bestId = 0;
        float best = radius * radius;
        foreach (int id in _respawnIds)
        {
            if (!_records.TryGetValue(id, out BuildRecord record)) continue;
            float distance = (float)record.Position.DistanceSquaredTo(point);
            // Because of `<=`, a later anchor at equal distance wins. A radius of 0 matches only
            // an exact position, and id 0 stands for none found.
            if (distance <= best)
            {
                best = distance;
                bestId = id;
            }
        }
        return bestId <= 0 ? null : Find(bestId);
    }

    public Vector3 SpotBeside(BuildPiece piece, WorldRuntime world)
    {
        // 3.8 m covers the 1.8 m offset plus the 1.2 m clearance around any candidate spot.
        _spatial.QueryRadius(piece.Position, 3.8f, _scratchIds);
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // Eight spots 45° apart, starting from the piece's facing. A spot is rejected if the
            // ground there differs by more than 1.2 m or another piece stands within 1.2 m
            // horizontally.
            float angle = (float)(attempt * Mathf.Tau / 8 + piece.Rotation.Y);
            Vector3 spot = piece.Position
                + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 1.8f;
            float height = (float)(world?.HeightAt((float)spot.X, (float)spot.Z) ?? piece.Position.Y);
            bool onSlope = Mathf.Abs(height - piece.Position.Y) > 1.2f;
            bool occupied = false;
            foreach (int id in _scratchIds)
            {
                if (id == piece.PieceId) continue;
                if (!_records.TryGetValue(id, out BuildRecord record)) continue;
                Vector2 offset = new Vector2(record.Position.X - spot.X, record.Position.Z - spot.Z);
                if (offset.Length() < 1.2f) { occupied = true; break; }
            }
            if (!onSlope && !occupied) return new Vector3(spot.X, height + 1f, spot.Z);
        }
        // If every spot fails, 1.8 m along +X is used without any checks.
        Vector3 fallback = piece.Position + new Vector3(1.8f, 0, 0);
        fallback.Y = (world?.HeightAt((float)fallback.X, (float)fallback.Z) ?? piece.Position.Y) + 1;
        return fallback;
    }

    public static bool StationInReach(Vector3 position, string stationId, bool forBuilding = false) =>
        stationId.Length == 0 || (Current?.HasStation(position, stationId, forBuilding) ?? false);

    /// <summary>The cost of a count scaled by a factor in [0, 1], at least 1 when count is positive.</summary>
    public static int BuildCost(int count, float factor) =>
        count <= 0
            ? 0
            : Mathf.Max(1, Mathf.FloorToInt(count * Mathf.Clamp(factor, 0f, 1f) + 0.5f));

    /// <summary>
    /// Place a piece: record it, replicate it to every machine and spawn it.
    /// Call only on the authority. `peer` is the builder's network id (0 for
    /// the host's own placement, which spends no one's claim stockpile).
    /// Returns the new piece id, or 0 when the spot is taken/unsupported.
    /// </summary>
    public int ServerPlace(string itemId, Vector3 position, float yaw, long peer = 0)
        => ServerPlace(itemId, position, yaw, peer, out _);

    public int ServerPlace(string itemId, Vector3 position, float yaw, long peer, out PlacementCheck check)
    {
        check = PlacementCheck.Blocked;
        if (!IsAuthority || !ItemDatabase.Has(itemId)) return 0;
        ItemDefinition item = ItemDatabase.Get(itemId);
        if (!item.IsBuildable) return 0;

        // The claim gate: the authority is always the judge.
        // Host owner-authority (peer 0) is never vetoed by its own claim.
        if (peer > 0 && ClaimField.Current is { } claims
            && !claims.CanPlace(position, itemId, peer, out _, true))
        {
            check = PlacementCheck.Claimed;
            return 0;
        }

        check = EvaluatePlacement(item, position, yaw, out float height);
        if (check != PlacementCheck.Ok)
        {
            GD.Print($"[build] refused {itemId} at {position.Snapped(Vector3.One * 0.01f)}: {check}");
            return 0;
        }

        int id = _nextId++;
        BuildRecord record = new BuildRecord(itemId, position, yaw, item.Durability, false);
        // The record must be indexed before propagation, because the solver reads the new piece's
        // box and spatial entry.
        IndexRecord(id, record);
        if (!BuildKinds.IsDoor(BuildKinds.Of(item)))
        {
            StructureSolver.PropagateIncrease(id, height, _spatial, _boxes, _supports);
            TownDamageField.Current?.OnPlayerBuildChanged(position);
        }
        AddChest(id, item, peer);
        if (ClaimField.IsTotem(itemId))
            ClaimField.Current?.ServerRegisterTotem(id, position, peer);
        RecordsVersion++;
        // Every peer hears about every build and derives its own geometry
        // from it.
        Rpc(MethodName.SpawnPiece, id, itemId, position, yaw, item.Durability, true, false);
        PressureField.Disturb(position, PressureField.PerBuildPiece);
        Place(id, record, true);
        PieceSpawned?.Invoke(itemId, position);
        // Skill and stats go only to remote builders. Host placements with peer 0 earn nothing.
        if (peer > 0)
        {
            Session.Skills.Grant(peer, "construction", "place");
            Session.OfficialStats?.PiecePlaced(peer);
        }
        return id;
    }

    public IEnumerable<(int, BuildRecord)> RecordsById
    {
        get
        {
            // This enumerates lazily. Adding or removing a piece while a caller is still iterating
            // invalidates the enumeration.
            foreach ((int id, BuildRecord record) in _records)
                yield return (id, record);
        }
    }
}
