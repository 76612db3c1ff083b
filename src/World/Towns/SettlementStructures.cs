/*
 * Keeps the planner's settlement buildings in the scene around the Target and, on the authority,
 * around every other player's body. A town is raised when any of them comes within 550 m and
 * retired once all are past 700 m. Raise registers the town and queues art loading and collider
 * building; a worker thread turns an art snapshot taken on the main thread into packed MultiMesh
 * batches and hands them back through a concurrent queue. DrainPendingWork runs first each frame
 * and spends the stream budget in a fixed order: warm-up art, town preparation, batch upload,
 * chimneys, colliders, then freeing retired towns. Damage, door and stove events then patch the
 * raised towns in place through the lookups each TownState holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Towns;

/// <summary>
/// Draws every settlement building the planner placed, and makes it solid. A settlement
/// nearer than <see cref="StreamIn"/> to the Target (or to any other player's body) is
/// raised; one further than <see cref="StreamOut"/> from all of them is taken down again.
///
/// The art of a settlement's pieces is packed into MultiMesh batches on a worker thread and
/// uploaded a batch at a time; colliders are added a few pieces a frame; retired towns are
/// freed a few children a frame. All of it is spent out of the shared stream budget.
/// </summary>
public sealed partial class SettlementStructures : Node3D
{
    public const string NodeName = nameof(SettlementStructures);

    /// <summary>The distance from the Target within which a settlement's buildings are raised.</summary>
    internal const float StreamIn = 550f;

    /// <summary>Further away than this from every player, a settlement is taken down again.</summary>
    private const float StreamOut = 700f;
    private const float RestreamDistance = 60f;
    /// <summary>
    /// Most microseconds DrainPendingWork asks of the shared stream budget in one frame; when the
    /// grant is zero or less, that frame's queued work is skipped.
    /// </summary>
    private const long StreamBudgetCapUsec = 2000;
    /// <summary>
    /// Seconds between reads of the other players' positions on the authority, so their bodies are
    /// sampled once a second rather than every frame.
    /// </summary>
    private const double PlayersStreamInterval = 1.0;

    /// <summary>The scenery layer settlement bodies are on.</summary>
    private const uint SceneryLayer = 1u << 0;

    /// <summary>The layer settlement bodies are on besides the scenery layer.</summary>
    public const uint TownLayer = 1u << 13;

    /// <summary>
    /// How many children of a retired town are detached and queued for freeing in one pass between
    /// two budget checks; the town node itself is freed only once it has none left.
    /// </summary>
    private const int TeardownChildrenPerFrame = 8;

    /// <summary>
    /// A changed piece further than this many metres from the active camera asks for no GI refresh;
    /// the check compares squared distances, 200 squared being 40000.
    /// </summary>
    private const float GiRefreshRange = 200f;
    private const double GiRefreshQuiet = 1.0;
    private const double GiRefreshInterval = 4.0;

    /// <summary>
    /// The item whose model supplies every settlement door's leaf and frame art, and whose world
    /// size gives the leaf its size.
    /// </summary>
    private const string DoorItem = "wood_door";
    private const string HouseStairs = "house_stairs";
    /// <summary>
    /// Passed to BuildShapes.StepsFor as the height when choosing how many steps the house stairs
    /// art has.
    /// </summary>
    private const float HouseStairRise = 2.7f;
    private const string IronSurface = "Iron";
    /// <summary>
    /// Suffix added to a piece id to key its concrete art in the shared cache, so plain and
    /// concrete buildings using the same piece get separate entries, such as "wall" and
    /// "wall@concrete".
    /// </summary>
    private const string ConcreteArt = "@concrete";

    /// <summary>
    /// Set once the warm-up art list has been queued, so QueueArtWarmup runs a single time while
    /// the node is in the tree; _ExitTree clears it.
    /// </summary>
    private bool _warmQueued;
    /// <summary>
    /// Latest exception text from a town-build worker, passed across threads with
    /// Interlocked.Exchange; a second failure before the next drain replaces the first, and
    /// DrainPendingWork prints and clears it.
    /// </summary>
    private string? _workerFailure;
    /// <summary>
    /// The door leaf split off the door model by LeafArt, kept as a template and duplicated for
    /// each door hung.
    /// </summary>
    private Node3D? _leafArt;
    /// <summary>
    /// What remains of the door model once the leaf is removed, duplicated as each door's frame.
    /// </summary>
    private Node3D? _frameArt;
    /// <summary>
    /// True once LeafArt has tried to load the door model, whether or not it succeeded, so a
    /// missing model is attempted and reported only once.
    /// </summary>
    private bool _leafArtLoaded;
    /// <summary>
    /// Countdown in seconds to the next read of the other players' positions.
    /// </summary>
    private double _playersStreamIn;
    private StoveField? _stoves;
    private TownProxies? _proxies;
    /// <summary>
    /// True while TravelDetail reports a speed and height at which only the town proxies are shown;
    /// the Target then stops counting towards raising towns.
    /// </summary>
    private bool _proxiesOnly;
    /// <summary>
    /// The environment whose SDFGI was switched off this frame to force a rebuild; StepGiRefresh
    /// switches it back on the next frame.
    /// </summary>
    private Godot.Environment? _giOff;
    /// <summary>
    /// Frames still to watch after a GI rebuild before the worst frame time is logged.
    /// </summary>
    private int _giWatchFrames;
    private double _giWorstFrame;
    private double _giBaseline;
    /// <summary>
    /// Write position into the ring of recent frame times; it only grows, and its remainder by the
    /// ring length picks the slot.
    /// </summary>
    private int _recentFrame;
    private bool _firstUseWarmed;
    /// <summary>
    /// The building whose body is being filled with shapes, carried between frames; null when no
    /// building is in progress.
    /// </summary>
    private ColliderJob? _colliderJob;

    /// <summary>
    /// Stove and stovepipe materials shared by every stove and pipe art built, created on first
    /// use.
    /// </summary>
    private static StandardMaterial3D? _stoveIron;
    private static StandardMaterial3D? _stoveTrim;
    private static StandardMaterial3D? _stovepipeIron;

    /// <summary>
    /// Root node of each raised settlement, by settlement id.
    /// </summary>
    private readonly Dictionary<int, Node3D> _standing = new();
    /// <summary>
    /// Runtime state of each raised settlement, by settlement id; the entry is removed as soon as
    /// the town is pulled down, while its root still waits in the retiring queue.
    /// </summary>
    private readonly Dictionary<int, TownState> _towns = new();
    /// <summary>
    /// Building id to settlement id for every building of a raised town, so damage, stove and door
    /// events keyed by building can find their town.
    /// </summary>
    private readonly Dictionary<int, int> _settlementOfBuilding = new();
    /// <summary>
    /// Pictured towns waiting for missing piece art to be built on the main thread before their
    /// worker build is dispatched, in the order they were raised.
    /// </summary>
    private readonly Queue<PendingTownPrep> _pendingPreps = new();
    /// <summary>
    /// Worker-built towns handed back to the main thread: workers enqueue and DrainPendingWork
    /// dequeues, which is why this queue is a concurrent one.
    /// </summary>
    private readonly ConcurrentQueue<PreparedTown> _preparedTowns = new();
    private readonly Queue<(TownState Town, SettlementBuilding Building)> _pendingColliders = new();
    /// <summary>
    /// MultiMesh batches from prepared towns, uploaded one at a time as the budget allows.
    /// </summary>
    private readonly Queue<PendingBatch> _pendingBatches = new();
    /// <summary>
    /// Chimney smoke nodes still to add, one per building with a stove and a cap, with the cap's
    /// top position and the damage keys of cap and stove.
    /// </summary>
    private readonly Queue<(TownState Town, int BuildingId, Vector3 Top, long CapKey, long StoveKey)> _pendingChimneys = new();
    /// <summary>
    /// Roots of pulled-down towns, hidden at once and freed a few children at a time.
    /// </summary>
    private readonly Queue<Node3D> _retiringTowns = new();
    /// <summary>
    /// Art keys of the warm-up set still to be built into the art cache, handled from the front.
    /// </summary>
    private readonly Queue<string> _warmArt = new();
    /// <summary>
    /// Model resource paths with a threaded load requested and not yet collected.
    /// </summary>
    private readonly HashSet<string> _inFlightModels = new();
    /// <summary>
    /// Shared art cache by art key; a null entry records that the key has no model, so it is not
    /// tried again.
    /// </summary>
    private readonly Dictionary<string, PieceArt?> _art = new();
    /// <summary>
    /// Hung doors by packed door id, filled by HangDoor and emptied as doors go down or their town
    /// is pulled down.
    /// </summary>
    private readonly Dictionary<long, SettlementDoor> _doors = new();
    /// <summary>
    /// Target position at the last restream; it starts at float.MaxValue on every axis, so the
    /// first distance check cannot fall under the 60 m threshold and the first frame with a Target
    /// restreams.
    /// </summary>
    private Vector3 _lastStreamAt = new(float.MaxValue, float.MaxValue, float.MaxValue);
    private readonly List<Vector3> _players = new();
    /// <summary>
    /// The other players' positions at the last restream, compared index by index with _players to
    /// decide whether anyone has moved far enough.
    /// </summary>
    private readonly List<Vector3> _playersStreamedAt = new();
    /// <summary>
    /// Clock time in seconds when the next GI refresh is due, or -1 when none has been asked for.
    /// </summary>
    private double _giRefreshAt = -1;
    private double _giRefreshedAt = double.NegativeInfinity;
    /// <summary>
    /// The last ten frame deltas; their largest becomes the baseline a GI rebuild's worst frame is
    /// logged against.
    /// </summary>
    private readonly double[] _recentFrames = new double[10];

    /// <summary>The body settlements are streamed around.</summary>
    public Node3D? Target { get; set; }

    /// <summary>Raised settlements.</summary>
    public int StandingCount => _standing.Count;

    /// <summary>
    /// Whether a piece, given by its packed damage key, is down; with no damage field present every
    /// piece counts as standing.
    /// </summary>
    private static bool IsDown(long key) => TownDamageField.Current?.IsDown(key) ?? false;

    /// <summary>
    /// Asks for the global illumination to be redone a little after a piece changed near the
    /// camera, and no more often than every few seconds.
    /// </summary>
    private void RequestGiRefresh(Vector3 at)
    {
        // Headless runs, a missing camera, and changes further than GiRefreshRange from the camera
        // ask for nothing.
        if (LaunchOptions.Headless || GetViewport()?.GetCamera3D() is not { } camera ||
            camera.GlobalPosition.DistanceSquaredTo(at) > GiRefreshRange * GiRefreshRange)
            return;
        // Due one second from now, but no sooner than four seconds after the last refresh, and a
        // later request moves the time: refreshed at 10 s, a change at 11 s gives max(12, 14) = 14
        // s; a second change at 13 s gives max(14, 14), still 14 s.
        _giRefreshAt = Mathf.Max(Clock + 1.0, _giRefreshedAt + 4.0);
    }

    private void StepGiRefresh(double delta)
    {
        // This frame's delta goes into the ten-slot ring before anything else, so the baseline
        // taken at a refresh covers the frames before it.
        _recentFrames[_recentFrame++ % _recentFrames.Length] = delta;
        // For ten frames after SDFGI comes back on, the worst delta is kept and then logged beside
        // the baseline when the count reaches zero.
        if (_giWatchFrames > 0)
        {
            _giWorstFrame = Mathf.Max(_giWorstFrame, delta);
            if (--_giWatchFrames == 0)
                GD.Print($"[towns] GI redone for changed buildings; worst frame {_giWorstFrame * 1000:0.0} ms " +
                         $"(the {_recentFrames.Length} before it: {_giBaseline * 1000:0.0} ms)");
        }
        // SDFGI was switched off for one frame; switching it back on rebuilds it
        if (_giOff is { } down) { down.SdfgiEnabled = true; _giOff = null; _giWatchFrames = 10; _giWorstFrame = 0; return; }
        // Either nothing is due or the due time has not come yet.
        if (_giRefreshAt < 0 || Clock < _giRefreshAt) return;
        _giRefreshAt = -1;
        _giRefreshedAt = Clock;
        // Only an environment with SDFGI on is touched; the baseline is the worst of the last ten
        // frames, and switching SDFGI off here and back on next frame makes it rebuild.
        if (GetViewport()?.FindWorld3D()?.Environment is { SdfgiEnabled: true } sdfgi)
        {
            _giBaseline = _recentFrames.Max();
            sdfgi.SdfgiEnabled = false;
            _giOff = sdfgi;
        }
    }

    /// <summary>
    /// Milliseconds since engine start, expressed in seconds; every GI timing here is measured on
    /// this clock.
    /// </summary>
    private static double Clock => Time.GetTicksMsec() / 1000.0;

    public override void _Ready()
    {
        // Piece and door events from the damage and build fields drive the in-place updates;
        // _ExitTree removes both handlers.
        BuildField.SettlementDoorChanged += OnDoorChanged;
        TownDamageField.PieceChanged += OnPieceChanged;
        // Proxies are only something to look at, so headless runs go without them and _proxies
        // stays null.
        if (!LaunchOptions.Headless)
            AddChild(_proxies = new TownProxies { Name = "TownProxies" });
    }

    /// <summary>Takes a piece's solid down at once, ahead of the damage field's own answer.</summary>
    public void PredictDown(long key)
    {
        // Walks from the piece's building to its settlement, its town and its body; any missing
        // link, or a body already freed, means there is no solid to take down.
        if (!_settlementOfBuilding.TryGetValue(TownDamageField.BuildingOf(key), out int settlement) ||
            !_towns.TryGetValue(settlement, out TownState? town) ||
            !town.Bodies.TryGetValue(TownDamageField.BuildingOf(key), out TownBody? body) ||
            !GodotObject.IsInstanceValid(body))
            return;
        // Only the collision shape is switched off here; the art and the other effects wait for
        // OnPieceChanged.
        body.SetStanding(TownDamageField.PieceOf(key), standing: false);
    }

    /// <summary>
    /// A building's piece has gone down or come back up: its art, its solid, its chimney, its
    /// glass and pane light, its door and its building's shelter follow.
    /// </summary>
    private void OnPieceChanged(long key, bool standing)
    {
        // A packed damage key holds both the building id and the piece's index within that
        // building.
        int building = TownDamageField.BuildingOf(key);
        int piece = TownDamageField.PieceOf(key);

        if (!_settlementOfBuilding.TryGetValue(building, out int settlement) || !_towns.TryGetValue(settlement, out TownState? town) ||
            !GodotObject.IsInstanceValid(town.Root))
            return;

        // The GI refresh is asked for at the piece's own position, so only changes near the camera
        // trigger one.
        if (TownDamageField.TryPiece(key, out SettlementBuilding _, out PiecePlacement place, out ItemDefinition _))
            RequestGiRefresh(new Vector3(place.X, place.Y, place.Z));

        // One piece can sit in several batches, one for each mesh part of its art, and each batch
        // swaps it across its visible count.
        if (town.Art.TryGetValue(key, out List<Batch>? batches))
            foreach (Batch batch in batches) batch.Set(key, standing);

        // Bodies holds a body from the moment its collider job starts, so a piece change reaches
        // it even before it joins the tree.
        if (town.Bodies.TryGetValue(building, out TownBody? body) && GodotObject.IsInstanceValid(body))
            body.SetStanding(piece, standing);

        // The smoke is refreshed only when the changed piece is this building's chimney cap or its
        // stove.
        if (town.Chimneys.TryGetValue(building, out ChimneySmoke? smoke) && GodotObject.IsInstanceValid(smoke) &&
            (key == smoke.CapKey || key == smoke.StoveKey)) smoke.Refresh();

        // Set deferred, so the glass collider is enabled or disabled once the current frame's
        // processing is done rather than in the middle of the event.
        if (town.Glass.TryGetValue(key, out CollisionShape3D? glass) && GodotObject.IsInstanceValid(glass))
            glass.SetDeferred(CollisionShape3D.PropertyName.Disabled, !standing);

        // A pane going down frees its light; a pane coming back up gets a light again from its
        // stored transform and room, and AddPaneLight skips it if one is already there.
        if (!standing && town.PaneOwners.Remove(key, out Node3D? light)) light.QueueFree();
        else if (standing && town.Panes.TryGetValue(key, out (Transform3D Pane, Vector3 Room) pane))
            AddPaneLight(town, key, pane.Item1, pane.Item2);

        // A downed door is freed and dropped from _doors; a restored doorway gets a fresh door
        // only once the building's body exists and no door already hangs under that key.
        if (!standing && _doors.Remove(key, out SettlementDoor? entrance)) entrance.QueueFree();
        else if (standing && body is not null && !_doors.ContainsKey(key) &&
            WorldRuntime.Current is { } world && building < world.Field.Civil.Buildings.Count)
        {
            // The building and its placement are read from the world's civil network, with the
            // building index checked against the length of the building list.
            SettlementBuilding owner = world.Field.Civil.Buildings[building];
            PiecePlacement placed = owner.Pieces[piece];
            if (SettlementDoor.IsDoorway(placed.Piece) && ItemDatabase.Has(placed.Piece))
                HangDoor(town.Root, owner, piece, placed, ItemDatabase.Get(placed.Piece));
        }

        // a piece put back, or a covering piece taken down, changes what the building shelters
        if (WorldRuntime.Current is { } sheltered && building < sheltered.Field.Civil.Buildings.Count)
        {
            SettlementBuilding owner = sheltered.Field.Civil.Buildings[building];
            if (piece < owner.Pieces.Length && (standing || BuildingShelter.IsCoverPiece(owner.Pieces[piece].Piece)))
                RefreshBuildingShelter(town, owner);
        }
    }

    /// <summary>
    /// Shelter is read off the pieces as they stand, so every piece's drawn exposure and every
    /// door's weathering is set again.
    /// </summary>
    private void RefreshBuildingShelter(TownState town, SettlementBuilding building)
    {
        // ShelteredMask gets a predicate that treats downed pieces as absent, so the mask reflects
        // the building as it stands now.
        bool[] roofed = BuildingShelter.ShelteredMask(building, i => !IsDown(TownDamageField.Key(building.Id, i)));
        for (int i = 0; i < roofed.Length; i++)
        {
            long key = TownDamageField.Key(building.Id, i);
            // Exposure is 0 for a roofed piece and 1 for an open one; each batch stores it in the
            // instance colour's alpha, and doors take the same value as weathering.
            float exposure = roofed[i] ? 0f : 1f;
            if (town.Art.TryGetValue(key, out List<Batch>? batches))
                foreach (Batch batch in batches) batch.SetExposure(key, exposure);
            if (_doors.TryGetValue(key, out SettlementDoor? entrance) && GodotObject.IsInstanceValid(entrance))
                BuildingMaterials.SetWeatherExposure(entrance, exposure);
        }
    }

    /// <summary>The raised settlements' doors, by the packed key BuildField holds their state under.</summary>
    public IReadOnlyDictionary<long, SettlementDoor> Doors => _doors;

    private void OnDoorChanged(long id, bool open, bool immediate)
    {
        // Only a live door of a raised town reacts; changes to doors of unraised towns are dropped
        // here, and HangDoor reads the open state when the door is made.
        if (_doors.TryGetValue(id, out SettlementDoor? door) && GodotObject.IsInstanceValid(door))
        {
            door.SetOpen(open, immediate);
            // An immediate change plays no sound; otherwise the cue plays one metre above the
            // door's origin.
            if (!immediate) Sfx.Play(SfxCue.Place, door.GlobalPosition + Vector3.Up);
        }
    }

    public override void _ExitTree()
    {
        BuildField.SettlementDoorChanged -= OnDoorChanged;
        TownDamageField.PieceChanged -= OnPieceChanged;
        if (_stoves is not null) _stoves.Changed -= OnStoveChanged;
        _stoves = null;
        // stop the workers still building these towns
        foreach (TownState town in _towns.Values) town.PulledDown = true;
        _towns.Clear();
        _settlementOfBuilding.Clear();
        _leafArt?.Free(); _leafArt = null;
        _frameArt?.Free(); _frameArt = null;
        _doors.Clear();
        // Cached art meshes are disposed of here; null entries stand for keys with no model.
        foreach (PieceArt? art in _art.Values)
            if (art is not null) foreach ((Mesh mesh, _, _) in art.Parts) mesh.Dispose();
        _art.Clear();
        _pendingPreps.Clear();
        // Prepared towns still queued from workers are thrown away without being drawn.
        while (_preparedTowns.TryDequeue(out _)) { }

        // the collider being built is not in the tree yet, so nothing else frees it
        _pendingColliders.Clear();
        if (_colliderJob is { Body: { } body } && GodotObject.IsInstanceValid(body) && !body.IsInsideTree()) body.Free();
        _colliderJob = null;
        _pendingBatches.Clear();
        _pendingChimneys.Clear();
        _retiringTowns.Clear();
        _warmArt.Clear();
        _inFlightModels.Clear();
        _warmQueued = false;
    }

    public override void _Process(double delta)
    {
        // The stove subscription is checked and queued work drained before streaming, so work
        // queued by this frame's restream waits for the next frame's drain.
        EnsureStoveSubscription();
        DrainPendingWork();
        StepGiRefresh(delta);

        // Nothing streams until the world's civil buildings are ready.
        if (WorldRuntime.Current is not { Field.Civil.BuildingsReady: true } world) return;
        // The warm-up list is queued once, on the first frame the buildings are ready.
        if (!_warmQueued && !LaunchOptions.Headless) QueueArtWarmup(world.Field.Civil);

        // A Target that is unset, freed or outside the tree leaves local null, so then only other
        // players can set off streaming.
        Vector3? local = Target is { } target && GodotObject.IsInstanceValid(target) && target.IsInsideTree()
            ? target.GlobalPosition : null;
        // Moving 60 m from the last restream point triggers a restream; the test compares squared
        // distances against 3600, so 59 m does not and 60 m does.
        bool moved = local is { } here && here.DistanceSquaredTo(_lastStreamAt) >= 60.0 * 60.0;

        // the authority also keeps the settlements around every other player's body
        if (GameSession.Current is { IsAuthority: true } session)
        {
            // Every second on the authority the other bodies are sampled, and a change in their
            // count or a 60 m move from their last streamed positions also triggers a restream.
            _playersStreamIn -= delta;
            if (_playersStreamIn <= 0)
            {
                _playersStreamIn = PlayersStreamInterval;
                moved |= ReadPlayers(session);
            }
        }

        // The current proxies-only state is passed back in; a change in it forces a restream,
        // because it changes whether the Target counts.
        bool proxiesOnly = !LaunchOptions.Headless && TravelDetail.ShouldUseTownProxiesOnly(
            TravelDetail.Speed, TravelDetail.Height, _proxiesOnly);
        if (proxiesOnly != _proxiesOnly)
        {
            _proxiesOnly = proxiesOnly;
            _proxies?.SetBypassNearCutoff(_proxiesOnly);
            moved = true;
        }

        // With nothing to trigger a restream, the towns stay as they are this frame.
        if (!moved) return;
        // The stream point moves only when there is a Target, and the other players' positions are
        // recorded for the next comparison in ReadPlayers.
        if (local is { } originHere) _lastStreamAt = originHere;
        _playersStreamedAt.Clear();
        _playersStreamedAt.AddRange(_players);
        Restream(world, local, _players);
    }

    /// <summary>
    /// The places every other player's body stands, and whether any of them has moved as far
    /// as the Target must before the settlements are streamed again.
    /// </summary>
    private bool ReadPlayers(GameSession session)
    {
        // The list is rebuilt from scratch on each read, skipping the Target itself and any freed
        // or detached body; its order follows the session's dictionary.
        _players.Clear();
        foreach (Node3D other in session.Bodies.Values)
            if (other != Target && GodotObject.IsInstanceValid(other) && other.IsInsideTree())
                _players.Add(other.GlobalPosition);

        // A change in the number of bodies counts as movement; otherwise positions are compared
        // index by index with the last streamed ones.
        if (_players.Count != _playersStreamedAt.Count) return true;
        for (int i = 0; i < _players.Count; i++)
            if (_players[i].DistanceSquaredTo(_playersStreamedAt[i]) >= 60.0 * 60.0) return true;
        return false;
    }

    private void Restream(WorldRuntime world, Vector3? local, List<Vector3> others)
    {
        SettlementNetwork civil = world.Field.Civil;
        foreach (Settlement settlement in civil.Settlements)
        {
            // Flat squared distance from the Target, or infinity when there is no Target or only
            // proxies are shown, so in those cases only other players can keep or raise a town.
            float local_d = !_proxiesOnly && local is { } here ? FlatSquared(settlement, here) : float.PositiveInfinity;
            float nearest = local_d;
            foreach (Vector3 other in others) nearest = Mathf.Min(nearest, FlatSquared(settlement, other));
            bool drawn = _towns.TryGetValue(settlement.Id, out TownState? state);
            // A town is drawn with art only when the local Target is within 550 m, and not in
            // headless runs; other players on their own raise it as solids only.
            bool pictured = !LaunchOptions.Headless && local_d < 550f * 550f;

            // a town raised solid only is raised again with its art once the Target comes near
            if (drawn && (nearest > 700f * 700f || (pictured && !state!.Pictured)))
            {
                // A town past 700 m from everyone, or one raised solid-only that the Target has
                // now come within 550 m of, is pulled down; the gap between 550 and 700 m stops a
                // town at 600 m from being raised and dropped over and over.
                PullDown(civil, settlement);
                drawn = false;
            }
            // Raising needs someone within 550 m and at least one building; a town just pulled
            // down for being solid-only is raised again in the same pass, this time with art.
            if (!drawn && nearest < 550f * 550f && civil.BuildingsOf(settlement) is { Count: > 0 } buildings)
                _standing[settlement.Id] = Raise(settlement, buildings, pictured);
        }
    }

    private static float FlatSquared(Settlement settlement, Vector3 at)
    {
        // Only X and Z count, so height differences have no effect on streaming.
        float dx = (float)(settlement.X - at.X), dz = (float)(settlement.Z - at.Z);
        return dx * dx + dz * dz;
    }

    private void PullDown(SettlementNetwork civil, Settlement settlement)
    {
        // The root is kept while the state is dropped; PulledDown tells any worker or queued job
        // for this town to stop.
        Node3D root = _standing[settlement.Id];
        if (_towns.TryGetValue(settlement.Id, out TownState? town)) town.PulledDown = true;

        // The town's doors leave _doors now, so door events stop reaching them while the root
        // waits in the retiring queue.
        foreach (Node child in root.GetChildren())
            if (child is SettlementDoor entrance) _doors.Remove(entrance.DoorId);
        // Hidden at once; the freeing itself happens a few children at a time in DrainPendingWork.
        root.Visible = false;
        _retiringTowns.Enqueue(root);
        _standing.Remove(settlement.Id);
        _towns.Remove(settlement.Id);
        foreach (SettlementBuilding building in civil.BuildingsOf(settlement))
            _settlementOfBuilding.Remove(building.Id);
    }

    /// <returns>The town's root node.</returns>
    private Node3D Raise(Settlement settlement, IReadOnlyList<SettlementBuilding> buildings, bool pictured)
    {
        // The root joins the tree empty; art batches, chimneys, bodies and glass are added to it
        // later from the queues.
        Node3D root = new() { Name = $"Town{settlement.Id}" };
        AddChild(root);
        var state = new TownState { Root = root, Pictured = pictured };
        if (!pictured)
            GD.Print($"[towns] {settlement.Name}: {buildings.Count} building(s) made solid for the mobs");
        // The building-to-settlement map is filled before any work is queued, so events can find
        // the town while it is still being built.
        _towns[settlement.Id] = state;
        foreach (SettlementBuilding building in buildings)
            _settlementOfBuilding[building.Id] = settlement.Id;

        if (pictured)
        {
            // the art missing from the shared cache is built on the main thread before the worker starts
            Queue<string>? missingArt = null;
            // The set stops a key used by many pieces from being queued twice; both collections
            // stay null when all the art is already cached.
            HashSet<string>? queued = null;
            foreach (SettlementBuilding building in buildings)
            {
                bool concrete = building.Concrete;
                foreach (PiecePlacement piece in building.Pieces)
                {
                    // Concrete buildings look up their pieces under the suffixed key, so a piece
                    // used by both kinds needs two cache entries.
                    string key = concrete ? piece.Piece + ConcreteArt : piece.Piece;
                    if (_art.ContainsKey(key)) continue;
                    queued ??= new();
                    if (!queued.Add(key)) continue;
                    missingArt ??= new();
                    missingArt.Enqueue(key);
                }
            }

            if (missingArt is not null)
            {
                // Background loads start for all missing models at once, with no cap on how many
                // are in flight, and the town waits in _pendingPreps until its art is built.
                RequestThreadedModels(missingArt, int.MaxValue);
                _pendingPreps.Enqueue(new PendingTownPrep { Town = state, Buildings = buildings, MissingArt = missingArt });
            }
            else
                DispatchTownBuild(state, buildings);
        }

        // Every building's collider is queued, pictured or not, so a solid-only town still
        // collides.
        foreach (SettlementBuilding building in buildings) _pendingColliders.Enqueue((state, building));
        return root;
    }

    private void DispatchTownBuild(TownState state, IReadOnlyList<SettlementBuilding> buildings)
    {
        // A town pulled down while it waited in _pendingPreps gets no worker.
        if (state.PulledDown) return;

        // Everything the worker needs from the item database and the art cache is read here,
        // on the main thread.
        var artMeta = new Dictionary<string, PartMeta[]>();
        // Tints are gathered only for painted pieces, because PaintOfPure returns white for
        // unpainted ones without looking them up.
        var tints = new Dictionary<string, Color>();
        HashSet<int>? litBuildings = null;
        HashSet<long>? downKeys = null;
        StoveField? stoves = StoveField.Current;
        TownDamageField? damage = TownDamageField.Current;
        // The scan for downed pieces runs only when the damage field holds at least one; otherwise
        // downKeys stays null and every piece is treated as standing.
        bool anyDown = damage is not null && damage.DownCount > 0;

        for (int b = 0; b < buildings.Count; b++)
        {
            SettlementBuilding building = buildings[b];
            if (stoves is not null && stoves.IsLit(building.Id))
            {
                litBuildings ??= [];
                litBuildings.Add(building.Id);
            }
            bool concrete = building.Concrete;
            PiecePlacement[] placements = building.Pieces;
            for (int p = 0; p < placements.Length; p++)
            {
                if (anyDown)
                {
                    long key = TownDamageField.Key(building.Id, p);
                    if (damage!.IsDown(key))
                    {
                        downKeys ??= [];
                        downKeys.Add(key);
                    }
                }

                string p_id = placements[p].Piece;
                string art_key = concrete ? p_id + ConcreteArt : p_id;

                // Each art key's part transforms and pane flags are copied once, so the worker
                // never touches the cache's meshes; keys cached as null are left out, and the
                // worker skips their pieces.
                if (!artMeta.ContainsKey(art_key) &&
                    _art.TryGetValue(art_key, out PieceArt? art) && art is not null)
                {
                    PartMeta[] meta = new PartMeta[art.Parts.Count];
                    for (int i = 0; i < art.Parts.Count; i++)
                        meta[i] = new PartMeta(art.Parts[i].Local, art.Parts[i].Pane);
                    artMeta[art_key] = meta;
                }

                if (placements[p].Paint == 0) continue;
                if (!tints.ContainsKey(p_id) && ItemDatabase.Has(p_id))
                    tints[p_id] = ItemDatabase.Get(p_id).Tint;
            }
        }

        // The stone foundation's height is read here for the worker's chimney search, with 0.4
        // used when the item is missing.
        float stoneFoundationHeight = ItemDatabase.Has("stone_foundation")
            ? (float)ItemDatabase.Get("stone_foundation").WorldSize.Y
            : 0.4f;

        // The task is not awaited; any exception is caught into _workerFailure so it is reported
        // instead of lost.
        _ = Task.Run(() =>
        {
            try
            {
                // PulledDown is checked before and after the build, so a town pulled down during
                // the build is never queued.
                if (state.PulledDown) return;
                PreparedTown prepared = BuildTownData(state, buildings, artMeta, tints, litBuildings, downKeys, stoneFoundationHeight);
                if (!state.PulledDown) _preparedTowns.Enqueue(prepared);
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _workerFailure, ex.ToString());
            }
        });
    }

    /// <summary>
    /// Everything <see cref="DispatchTownBuild"/>'s worker builds: the per-part instance rows and
    /// the packed buffers they are uploaded from, plus this town's chimney tops.
    /// </summary>
    private static PreparedTown BuildTownData(
        TownState state,
        IReadOnlyList<SettlementBuilding> buildings,
        Dictionary<string, PartMeta[]> artMeta,
        Dictionary<string, Color> tints,
        HashSet<int>? litBuildings,
        HashSet<long>? downKeys,
        float stoneFoundationHeight)
    {
        // Instances are grouped by art key and part index, and each group becomes one MultiMesh;
        // the group's pane flag decides whether custom data is packed.
        var accum = new Dictionary<(string key, int part), (bool Pane, List<(Transform3D Xform, Color Paint, Color Custom, long Key)>)>();
        var chimneyPending = new List<(int BuildingId, Vector3 CapTop, long CapKey, long StoveKey)>();

        for (int b = 0; b < buildings.Count; b++)
        {
            // The build stops between buildings once the town has been pulled down, returning an
            // empty town that the caller does not queue.
            if (state.PulledDown) return new PreparedTown { Town = state, Batches = [], Chimneys = [] };
            SettlementBuilding building = buildings[b];

            bool lit = litBuildings?.Contains(building.Id) == true;
            Color paneCustom = PaneCustomData(building.Id, lit);
            // Downed pieces are left out of the shelter calculation; with no down set at all,
            // every piece counts.
            bool[] sheltered = BuildingShelter.ShelteredMask(building,
                downKeys is null ? null : i => !downKeys.Contains(TownDamageField.Key(building.Id, i)));

            PiecePlacement[] placements = building.Pieces;
            for (int p = 0; p < placements.Length; p++)
            {
                PiecePlacement piece = placements[p];
                string key = building.Concrete ? piece.Piece + ConcreteArt : piece.Piece;

                if (!artMeta.TryGetValue(key, out PartMeta[]? parts)) continue;

                long pieceKey = TownDamageField.Key(building.Id, p);
                Transform3D xform = Placement(piece, scaled: true);
                Color paint = PaintOfPure(piece, tints);
                // Alpha carries weather exposure: 0 for a sheltered piece, 1 for an open one.
                paint.A = sheltered[p] ? 0f : 1f;

                for (int i = 0; i < parts.Length; i++)
                {
                    bool part_pane = parts[i].Pane;
                    // Every instance of a part lands in the same group however many buildings use
                    // it; 40 windows whose art has two parts add 40 rows to each of two groups.
                    if (!accum.TryGetValue((key, i), out var acc))
                    {
                        acc = (part_pane, []);
                        accum[(key, i)] = acc;
                    }
                    // Only pane parts carry the stove-lit flag and phase; other parts get black,
                    // which is not packed at all.
                    Color custom = part_pane ? paneCustom : Colors.Black;
                    acc.Item2.Add((xform * parts[i].Local, paint, custom, pieceKey));
                }
            }

            if (TryFindChimneyPure(building, stoneFoundationHeight, out Vector3 capTop, out long capKey, out long stoveKey))
                chimneyPending.Add((building.Id, capTop, capKey, stoveKey));
        }

        var batches = new List<PendingBatch>(accum.Count);
        // Packing also runs on the worker, so the main thread only hands a finished float buffer
        // to the rendering server.
        foreach (var ((key, part), (pane, instances)) in accum)
        {
            float[] buf = PackBatchBuffer(instances, pane);
            batches.Add(new PendingBatch(state, key, part, pane, instances, buf));
        }

        return new PreparedTown { Town = state, Batches = batches, Chimneys = chimneyPending };
    }

    /// <summary>
    /// The MultiMesh buffer for <paramref name="instances"/>: a 3x4 transform and a colour per
    /// instance, plus custom data when <paramref name="useCustomData"/>.
    /// </summary>
    internal static float[] PackBatchBuffer(List<(Transform3D Xform, Color Paint, Color Custom, long Key)> instances, bool useCustomData)
    {
        // Twelve floats of transform and four of colour per instance, plus four of custom data
        // when used: three pane instances need 3 × 20 = 60 floats, three plain ones 3 × 16 = 48.
        int stride = useCustomData ? 20 : 16;
        float[] buf = new float[instances.Count * stride];
        for (int i = 0; i < instances.Count; i++)
        {
            (Transform3D xform, Color paint, Color custom, _) = instances[i];
            Basis b = xform.Basis; Vector3 o = xform.Origin;
            int off = i * stride;
            // The transform is written row by row, each row holding one component of every basis
            // column and then the matching origin component, which is the MultiMesh buffer layout
            // for 3D transforms.
            buf[off + 0] = (float)b.X.X;  buf[off + 1] = (float)b.Y.X;  buf[off + 2] = (float)b.Z.X;  buf[off + 3] = (float)o.X;
            buf[off + 4] = (float)b.X.Y;  buf[off + 5] = (float)b.Y.Y;  buf[off + 6] = (float)b.Z.Y;  buf[off + 7] = (float)o.Y;
            buf[off + 8] = (float)b.X.Z;  buf[off + 9] = (float)b.Y.Z;  buf[off + 10] = (float)b.Z.Z; buf[off + 11] = (float)o.Z;
            buf[off + 12] = paint.R;      buf[off + 13] = paint.G;      buf[off + 14] = paint.B;     buf[off + 15] = paint.A;
            if (useCustomData) { buf[off + 16] = custom.R;  buf[off + 17] = custom.G;  buf[off + 18] = custom.B;  buf[off + 19] = custom.A; }
        }
        return buf;
    }

    private static Color PaintOfPure(PiecePlacement piece, Dictionary<string, Color> tints)
    {
        // An unpainted piece, or one whose tint was not gathered, is drawn untinted.
        if (piece.Paint == 0 || !tints.TryGetValue(piece.Piece, out Color per_voxel))
            return Colors.White;

        // Paint holds a 24-bit RGB value; shifting it up a byte and adding full alpha gives the
        // RGBA form Color takes, so 0xFF8000 becomes 0xFF8000FF. Each channel is then divided by
        // the item's tint, floored at 0.05, so against a tint of 0.5 a red of 1 becomes 2.
        Color wanted = new(piece.Paint << 8 | 0xFF);
        return new Color(
            wanted.R / Mathf.Max(per_voxel.R, 0.05f),
            wanted.G / Mathf.Max(per_voxel.G, 0.05f),
            wanted.B / Mathf.Max(per_voxel.B, 0.05f), 1);
    }

    private void UploadBatch(PendingBatch job)
    {
        // A batch is dropped if its town was pulled down or freed, or if its art is missing from
        // the cache.
        if (job.Town.PulledDown || !GodotObject.IsInstanceValid(job.Town.Root) ||
            job.Town.Root.IsQueuedForDeletion() || !_art.TryGetValue(job.ArtKey, out PieceArt? art) ||
            art is null)
            return;

        var instances = job.Instances;
        bool pane = job.Pane;
        var multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = pane,
            Mesh = art.Parts[job.Part].Mesh,
            InstanceCount = instances.Count,
            VisibleInstanceCount = instances.Count,
        };
        // An empty batch gets no buffer; otherwise the packed floats go to the rendering server in
        // one call.
        if (instances.Count > 0) RenderingServer.MultimeshSetBuffer(multimesh.GetRid(), job.Buffer);

        var node = new MultiMeshInstance3D
        {
            Name = $"{job.ArtKey}_{job.Part}",
            Multimesh = multimesh,
            // panes neither cast shadows nor take part in GI
            CastShadow = pane ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.DoubleSided,
            GIMode = pane ? GeometryInstance3D.GIModeEnum.Disabled : GeometryInstance3D.GIModeEnum.Static,
            VisibilityRangeEnd = StreamIn,
            VisibilityRangeEndMargin = 60f,
            VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
        };
        job.Town.Root.AddChild(node);
        // Slots begins in the worker's order with every instance visible; Set reorders it later as
        // pieces go down.
        var batch = new Batch { Node = node, Slots = instances, Visible = instances.Count };
        for (int i = 0; i < instances.Count; i++)
        {
            long key = instances[i].Key;
            // Each piece key records its slot and adds this batch to the town's Art lookup; pane
            // batches are also listed by building for stove lighting.
            batch.SlotOf[key] = i;
            if (!job.Town.Art.TryGetValue(key, out List<Batch>? batches))
                job.Town.Art[key] = batches = [];
            batches.Add(batch);
            if (pane)
            {
                int building = TownDamageField.BuildingOf(key);
                if (!job.Town.PaneBatches.TryGetValue(building, out List<(Batch, long)>? panes))
                    job.Town.PaneBatches[building] = panes = [];
                panes.Add((batch, key));
            }
        }
        multimesh.Dispose();

        // what went down while the batch was on its way is not drawn
        List<long>? down = null;
        foreach ((_, _, _, long key) in instances) if (IsDown(key)) (down ??= []).Add(key);
        if (down is not null) foreach (long key in down) batch.Set(key, standing: false);
    }

    private void EnsureStoveSubscription()
    {
        // StoveField.Current can be replaced at any time, so the handler moves to the new field
        // whenever the reference changes, and is dropped when there is no field.
        if (ReferenceEquals(_stoves, StoveField.Current)) return;
        if (_stoves is not null) _stoves.Changed -= OnStoveChanged;
        _stoves = StoveField.Current;
        if (_stoves is null) return;
        _stoves.Changed += OnStoveChanged;

        // With a new field, every pictured town's panes and smoke are set again from its lit
        // states, since those may differ from what was drawn.
        foreach (TownState town in _towns.Values)
        {
            if (!town.Pictured) continue;
            foreach (int building in town.PaneBatches.Keys) ApplyStoveVisuals(town, building);
            foreach (ChimneySmoke smoke in town.Chimneys.Values)
                if (GodotObject.IsInstanceValid(smoke)) smoke.Refresh();
        }
    }

    private void OnStoveChanged(int buildingId)
    {
        // Stove changes for buildings in solid-only or unraised towns are ignored.
        if (!_settlementOfBuilding.TryGetValue(buildingId, out int settlement) ||
            !_towns.TryGetValue(settlement, out TownState? town) || !town.Pictured) return;
        ApplyStoveVisuals(town, buildingId);
    }

    private static void ApplyStoveVisuals(TownState town, int buildingId)
    {
        // The building's pane custom data is rewritten in every batch holding its panes, and its
        // smoke is refreshed.
        bool lit = StoveField.Current?.IsLit(buildingId) == true;
        if (town.PaneBatches.TryGetValue(buildingId, out List<(Batch, long Key)>? panes))
        {
            Color custom = PaneCustomData(buildingId, lit);
            foreach ((Batch batch, long key) in panes) batch.SetCustom(key, custom);
        }
        if (town.Chimneys.TryGetValue(buildingId, out ChimneySmoke? smoke) && GodotObject.IsInstanceValid(smoke))
            smoke.Refresh();
    }

    /// <summary>
    /// The custom data on a window pane: .r is 1 when the building's stove is lit, .g a
    /// per-building phase in [0, 1).
    /// </summary>
    private static Color PaneCustomData(int buildingId, bool lit)
    {
        // A fixed fraction of the building id, wrapped into [0, 1): id 3 gives 1.854 % 1 = 0.854;
        // id -1 gives -0.618, which the second step turns into 0.382, because C# % keeps the sign.
        float move = buildingId * 0.6180340f % 1f; move = (move + 1f) % 1f;
        return new Color(lit ? 1f : 0f, move, 0f, 0f);
    }

    /// <returns>True when <paramref name="building"/> has a stove and a chimney cap to pair it with.</returns>
    /// <param name="capTop">The top of the cap.</param>
    /// <param name="capKey">The cap piece's damage key.</param>
    /// <param name="stoveKey">The stove piece's damage key.</param>
    internal static bool TryFindChimney(SettlementBuilding building, out Vector3 capTop, out long capKey, out long stoveKey)
    {
        float h = ItemDatabase.Has("stone_foundation")
            ? (float)ItemDatabase.Get("stone_foundation").WorldSize.Y : 0.4f;
        return TryFindChimneyPure(building, h, out capTop, out capKey, out stoveKey);
    }

    private static bool TryFindChimneyPure(SettlementBuilding building, float stoneFoundationHeight, out Vector3 capTop,
        out long capKey, out long stoveKey)
    {
        // Defaults for the false case; both indices start at -1, meaning not found.
        capTop = Vector3.Zero; capKey = 0L; stoveKey = 0L;
        int stove = -1, cap = -1;
        float highest = float.NegativeInfinity;
        for (int i = 0; i < building.Pieces.Length; i++)
        {
            PiecePlacement p = building.Pieces[i];
            // The last stove in the piece list wins, while the cap is the highest narrow stone
            // foundation, scaled at most 0.5 in X and Z; a foundation at the same height as an
            // earlier one does not replace it.
            if (p.Piece == "stove") stove = i;
            else if (p.Piece == "stone_foundation" && p.ScaleX <= 0.5f && p.ScaleZ <= 0.5f && p.Y > highest)
                { highest = p.Y; cap = i; }
        }
        // Without either a stove or a cap there is no chimney.
        if (stove < 0 || cap < 0) return false;

        PiecePlacement move = building.Pieces[cap];
        // The cap's top is its unscaled origin raised by the foundation height times its Y scale:
        // a 0.4 m foundation scaled 3 in Y puts the top 1.2 m above the origin.
        float riseTotal = stoneFoundationHeight * move.ScaleY;
        capTop = Placement(move, scaled: false).Origin + Vector3.Up * riseTotal;
        capKey = TownDamageField.Key(building.Id, cap);
        stoveKey = TownDamageField.Key(building.Id, stove);
        return true;
    }

    /// Queues the art of a few towns of each kind to be prepared when no town is waiting, and
    /// starts loading its models on background threads.
    private void QueueArtWarmup(SettlementNetwork civil)
    {
        // Marked before collecting, so the warm-up is queued only once even if it finds nothing.
        _warmQueued = true;
        foreach (string key in CollectWarmupArtKeys(civil))
            if (!_art.ContainsKey(key)) _warmArt.Enqueue(key);
        RequestThreadedModels(_warmArt, CpuBudget.BackgroundWorkers);
    }

    internal static List<string> CollectWarmupArtKeys(SettlementNetwork civil, int maxPerKind = 8)
    {
        var keys = new List<string>();
        var remembered = new HashSet<string>();
        // Towns are counted separately by kind; a town with both plain and concrete buildings
        // counts towards both limits.
        int plainTowns = 0, concreteTowns = 0;
        for (int s = 0; s < civil.Settlements.Count; s++)
        {
            // Stops once both kinds have reached their quota.
            if (plainTowns >= maxPerKind && concreteTowns >= maxPerKind) break;
            IReadOnlyList<SettlementBuilding> buildings = civil.BuildingsOf(civil.Settlements[s]);
            if (buildings.Count == 0) continue;
            bool hasPlain = false, hasConcrete = false;
            for (int b = 0; b < buildings.Count; b++)
            {
                if (buildings[b].Concrete) hasConcrete = true; else hasPlain = true;
            }
            // A town is skipped only when every kind it has is already full, so a mixed town still
            // counts while either kind has room, and a count can go past maxPerKind.
            if (hasConcrete && concreteTowns >= maxPerKind && !hasPlain) continue;
            if (hasPlain && plainTowns >= maxPerKind && !hasConcrete) continue;
            if (hasConcrete) concreteTowns++;
            if (hasPlain) plainTowns++;
            for (int b = 0; b < buildings.Count; b++)
            {
                SettlementBuilding building = buildings[b];
                bool concrete = building.Concrete;
                PiecePlacement[] pieces = building.Pieces;
                for (int p = 0; p < pieces.Length; p++)
                {
                    // Keys keep the order in which they were first seen.
                    string key = concrete ? pieces[p].Piece + ConcreteArt : pieces[p].Piece;
                    if (remembered.Add(key)) keys.Add(key);
                }
            }
        }
        return keys;
    }

    internal static string? ModelPathForArtKey(string artKey)
    {
        // The concrete suffix is stripped, because concrete art comes from the plain item's model.
        string identifier = artKey.EndsWith(ConcreteArt, StringComparison.Ordinal)
            ? artKey[..^ConcreteArt.Length]
            : artKey;
        // These ids are built from code, so they have no model to load.
        if (identifier == HouseStairs || identifier == "stove" || identifier == "stovepipe" || identifier == "chimney_shaft")
            return null;
        if (!ItemDatabase.Has(identifier))
            return null;

        string path = ItemDatabase.Get(identifier).ModelPath;
        // A path is returned only when it is set and the resource exists.
        return path.Length > 0 && ResourceLoader.Exists(path) ? path : null;
    }

    private void RequestThreadedModels(IEnumerable<string> artKeys, int maxInFlight)
    {
        if (LaunchOptions.Headless)
            return;
        foreach (string key in artKeys)
        {
            // Stops queuing once the loads in flight reach the cap; the warm-up passes the
            // background worker count, Raise an unlimited cap.
            if (_inFlightModels.Count >= maxInFlight)
                break;
            if (_art.ContainsKey(key))
                continue;
            string? path = ModelPathForArtKey(key);
            if (path is null || AssetPreloader.Has(path) || _inFlightModels.Contains(path))
                continue;
            // A load that has already finished is collected into the preloader, one in progress is
            // tracked, and anything else starts a new request that is tracked if accepted.
            var status = ResourceLoader.LoadThreadedGetStatus(path);
            if (status == ResourceLoader.ThreadLoadStatus.Loaded)
            {
                if (ResourceLoader.LoadThreadedGet(path) is { } resource)
                    AssetPreloader.Hold(path, resource);
            }
            else if (status == ResourceLoader.ThreadLoadStatus.InProgress)
            {
                _inFlightModels.Add(path);
            }
            else if (ResourceLoader.LoadThreadedRequest(path, "PackedScene") == Error.Ok)
            {
                _inFlightModels.Add(path);
            }
        }
    }

    /// <summary>
    /// True when there is nothing left to wait for: no model, already held, just finished, or a
    /// load that ended without a result or could not be requested, so the caller goes on and ArtOf
    /// reports whatever is missing. False only while a load is in progress or has just been
    /// started.
    /// </summary>
    private bool IsArtModelReady(string artKey, bool requestIfMissing)
    {
        string? path = ModelPathForArtKey(artKey);
        if (path is null || AssetPreloader.Has(path))
            return true;
        var status = ResourceLoader.LoadThreadedGetStatus(path);
        if (status == ResourceLoader.ThreadLoadStatus.Loaded)
        {
            _inFlightModels.Remove(path);
            if (ResourceLoader.LoadThreadedGet(path) is { } resource)
                AssetPreloader.Hold(path, resource);
            return true;
        }
        if (status == ResourceLoader.ThreadLoadStatus.InProgress)
        {
            _inFlightModels.Add(path);
            return false;
        }
        // A tracked path that is neither loaded nor in progress ended some other way and is no
        // longer waited on.
        if (_inFlightModels.Remove(path)) return true;
        if (requestIfMissing && ResourceLoader.LoadThreadedRequest(path, "PackedScene") == Error.Ok)
        {
            _inFlightModels.Add(path);
            return false;
        }
        return true;
    }

    private void DrainPendingWork()
    {
        // Worker failures are reported on the main thread, at most one per drain.
        if (Interlocked.Exchange(ref _workerFailure, null) is { } failed)
            GD.PrintErr("[settlements] background build failed: " + failed);

        // Prepared towns are split into batch and chimney jobs; those whose town was pulled down
        // in the meantime are dropped.
        while (_preparedTowns.TryDequeue(out PreparedTown? prepared))
        {
            if (prepared.Town.PulledDown) continue;
            foreach (var batch in prepared.Batches) _pendingBatches.Enqueue(batch);
            foreach (var chimney in prepared.Chimneys) _pendingChimneys.Enqueue((prepared.Town, chimney.BuildingId, chimney.CapTop, chimney.CapKey, chimney.StoveKey));
        }

        // Warm-up counts as work while keys remain or while the door art has not yet been tried.
        bool warming = _warmArt.Count > 0 || (_warmQueued && !_leafArtLoaded);
        if (_pendingPreps.Count == 0 && _pendingBatches.Count == 0 && _pendingChimneys.Count == 0 &&
            _pendingColliders.Count == 0 && _colliderJob is null && _retiringTowns.Count == 0 && !warming)
            return;
        // Work runs only when the shared budget grants time; each stage below checks the clock
        // after each item, so a stage that is reached does at least one item per frame, and time
        // used is spent back to the budget on every return once work has started.
        long cap = StreamBudget.Allowance(StreamBudgetCapUsec);
        if (cap <= 0) return;
        ulong start = Time.GetTicksUsec();

        // warm-up art only when no town is waiting for its own
        if (_pendingPreps.Count == 0 && _pendingBatches.Count == 0 && warming)
        {
            // Loading the door art is the first warm-up step and uses the whole of that frame's
            // warm-up turn.
            if (!_leafArtLoaded)
                LeafArt();
            else if (_warmArt.Count > 0)
            {
                // One key per frame: it is dropped if already cached, built if its model is ready,
                // and otherwise left at the front so the queue waits for it.
                RequestThreadedModels(_warmArt, CpuBudget.BackgroundWorkers);
                string next = _warmArt.Peek();
                if (_art.ContainsKey(next))
                    _warmArt.Dequeue();
                else if (IsArtModelReady(next, requestIfMissing: true))
                {
                    _warmArt.Dequeue();
                    ArtOf(next);
                }
            }
            // Only the warm-up stage ends the frame here; with time left, the town stages run as
            // well.
            if (Time.GetTicksUsec() - start >= (ulong)cap)
            {
                StreamBudget.Spend(Time.GetTicksUsec() - start);
                return;
            }
        }

        // once the player is released, a town waits for its models to load in the background
        bool priorityArt = WorldRuntime.Current is { IsPlayerReleased: true };
        // Before the player is released, missing art is built at once with a blocking load; after
        // that, a town waits for its models' background loads, and every town behind it waits too.
        while (_pendingPreps.Count > 0)
        {
            PendingTownPrep prep = _pendingPreps.Peek();
            if (prep.Town.PulledDown) { _pendingPreps.Dequeue(); continue; }

            bool artWait = false;
            while (prep.MissingArt.Count > 0)
            {
                string key = prep.MissingArt.Peek();
                if (_art.ContainsKey(key))
                {
                    prep.MissingArt.Dequeue();
                    continue;
                }
                // A model still loading halts this town and, through the break below, every prep
                // queued behind it until a later frame.
                if (priorityArt && !IsArtModelReady(key, requestIfMissing: true))
                {
                    artWait = true;
                    break;
                }
                prep.MissingArt.Dequeue();
                ArtOf(key);

                if ((Time.GetTicksUsec() - start) >= (ulong)cap)
                {
                    StreamBudget.Spend(Time.GetTicksUsec() - start);
                    return;
                }
            }

            // Batches, chimneys and colliders still get their turn while preps wait.
            if (artWait) break;

            _pendingPreps.Dequeue();
            DispatchTownBuild(prep.Town, prep.Buildings);

            if ((Time.GetTicksUsec() - start) >= (ulong)cap)
            {
                StreamBudget.Spend(Time.GetTicksUsec() - start);
                return;
            }
        }

        // Batches are uploaded one at a time, in the order their prepared towns came back.
        while (_pendingBatches.Count > 0)
        {
            UploadBatch(_pendingBatches.Dequeue());

            if ((Time.GetTicksUsec() - start) >= (ulong)cap)
            {
                StreamBudget.Spend(Time.GetTicksUsec() - start);
                return;
            }
        }

        // Smoke is added only to a town that is still raised with a live root; the building's
        // entry in Chimneys is what stove and piece events refresh.
        while (_pendingChimneys.Count > 0)
        {
            (TownState town, int buildingId, Vector3 top, long capKey, long stoveKey) = _pendingChimneys.Dequeue();
            if (!town.PulledDown && GodotObject.IsInstanceValid(town.Root) && !town.Root.IsQueuedForDeletion())
            {
                var smoke = new ChimneySmoke { Name = $"ChimneySmoke_{buildingId}", BuildingId = buildingId, CapKey = capKey, StoveKey = stoveKey, Position = top };
                town.Root.AddChild(smoke);
                town.Chimneys[buildingId] = smoke;
            }

            if ((Time.GetTicksUsec() - start) >= (ulong)cap)
            {
                StreamBudget.Spend(Time.GetTicksUsec() - start);
                return;
            }
        }

        // Colliders work to a fixed deadline rather than checking between items, because
        // StepCollider checks the deadline between pieces itself.
        ulong until = start + (ulong)cap;
        while (_colliderJob is not null || _pendingColliders.Count > 0)
        {
            // the running job first, then the next building in the queue
            if (_colliderJob is null)
            {
                (TownState town, SettlementBuilding building) = _pendingColliders.Dequeue();
                // Buildings of pulled-down towns are dropped before a body is made for them.
                if (Gone(town)) continue;
                _colliderJob = StartCollider(town, building);
            }
            // A job that finished or was abandoned is cleared so the next building can start; an
            // unfinished one carries over to the next frame.
            if (StepCollider(_colliderJob, until)) _colliderJob = null;
            if (Time.GetTicksUsec() >= until) { StreamBudget.Spend(Time.GetTicksUsec() - start); return; }
        }

        // Retired towns come last, after all build work, and their loop ends with a break so that
        // the spend below covers it.
        while (_retiringTowns.Count > 0)
        {
            Node3D town = _retiringTowns.Peek();
            if (!GodotObject.IsInstanceValid(town) || town.IsQueuedForDeletion())
            {
                _retiringTowns.Dequeue();
                continue;
            }
            int remaining = town.GetChildCount();
            // Up to eight children come off the end of the child list in each pass; the loop stays
            // on the same town until it is empty or time runs out.
            int children = Math.Min(remaining, TeardownChildrenPerFrame);
            for (int i = 0; i < children; i++)
            {
                Node child = town.GetChild(remaining - 1 - i);
                // detached before it is freed, so the town is never freed with children pending
                town.RemoveChild(child);
                child.QueueFree();
            }
            // The town node itself is queued for freeing only once it has no children left.
            if (town.GetChildCount() == 0)
            {
                _retiringTowns.Dequeue();
                town.QueueFree();
            }
            if (Time.GetTicksUsec() - start >= (ulong)cap) break;
        }
        StreamBudget.Spend(Time.GetTicksUsec() - start);
    }

    /// <summary>
    /// Builds one of each kind of thing a settlement puts up - a door, a stove, a body with
    /// window colliders, a pane light - far below the world and frees them again, so their
    /// first use is paid here.
    /// </summary>
    public void WarmFirstUse()
    {
        // Runs once for each node.
        if (_firstUseWarmed) return;
        _firstUseWarmed = true;

        // Everything is built 4000 m below this node, out of sight, and freed at the end.
        var root = new Node3D { Name = "WarmTownPieces", Position = new Vector3(0f, -4000f, 0f) };
        AddChild(root);

        if (ItemDatabase.Has(DoorItem))
        {
            Vector3 doorWorldSize = ItemDatabase.Get(DoorItem).WorldSize;
            var door = SettlementDoor.Create(-1L, Transform3D.Identity, doorWorldSize,
                LeafArt()?.Duplicate(15) as Node3D, doorWorldSize, 0u, false,
                _frameArt?.Duplicate(15) as Node3D);
            root.AddChild(door);
            BuildingMaterials.SetWeatherExposure(door, 1f);
        }

        if (ItemDatabase.Has("stove"))
            AttachStove(root, -1, new PiecePlacement("stove", 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, 0u), ItemDatabase.Get("stove"));

        // The warm-up body has no collision layer or mask, so it touches nothing while it exists.
        var body = new TownBody { Name = "WarmBody", BuildingId = -1, CollisionLayer = 0, CollisionMask = 0 };
        BuildShapes.Colliders(body, BuildKind.Window, new Vector3(2.0f, 2.5f, 0.2f), Transform3D.Identity);
        body.Tag(0, 0);
        root.AddChild(body);

        if (!LaunchOptions.Headless)
        {
            var panes = new Node3D { Name = "WarmPane" };
            root.AddChild(panes);
            WindowLights.AddPane(panes, new Transform3D(Basis.Identity, root.Position), root.Position + Vector3.Back);
        }

        // The root's children are freed along with it.
        root.QueueFree();
    }

    /// <summary>
    /// The pending colliders within <paramref name="radius"/> of <paramref name="position"/>,
    /// built right away.
    /// </summary>
    public void FlushPendingCollidersNear(Vector3 position, float radius = 120f)
    {
        // The job in progress is finished first, with no time or piece limit.
        if (_colliderJob is not null)
        {
            StepCollider(_colliderJob, ulong.MaxValue, int.MaxValue);
            _colliderJob = null;
        }
        float max = radius * radius;
        // One pass over the queue as it stands: buildings within the radius are built at once, the
        // rest go back to the end in their order, and buildings of towns whose root is freed or
        // queued for deletion are dropped.
        for (int i = _pendingColliders.Count; i > 0; i--)
        {
            if (_pendingColliders.Count == 0) break;
            (TownState town, SettlementBuilding building) = _pendingColliders.Dequeue();
            if (!GodotObject.IsInstanceValid(town.Root) || town.Root.IsQueuedForDeletion()) continue;
            float dx = (float)(building.X - position.X), dz = (float)(building.Z - position.Z);
            // Flat squared distance again, so a 120 m radius is tested against 14400.
            if (dx * dx + dz * dz <= max) BuildOneCollider(town, building);
            else _pendingColliders.Enqueue((town, building));
        }
    }

    /// <summary>
    /// What one piece's solid is: its kind, its size, where it sits. A roof's solid is lowered
    /// at the top and shortened front to back by its base rise, and lifted by as much.
    /// </summary>
    internal static (BuildKind Kind, Vector3 Size, Transform3D Xform) Solid(PiecePlacement piece, ItemDefinition item)
    {
        BuildKind kind = BuildKinds.Of(item);
        Vector3 size = item.WorldSize * new Vector3(piece.ScaleX, piece.ScaleY, piece.ScaleZ);
        Transform3D xform = Placement(piece, scaled: false);

        if (kind == BuildKind.Roof)
        {
            // Rise is the roof's height scale over its depth scale; with ScaleY 1 and ScaleZ 2 the
            // rise is 0.5, so the solid is 0.15 m shorter, 0.6 m shallower and lifted by 0.15 m.
            float rise = piece.ScaleY / piece.ScaleZ;
            const float drop = 0.3f;
            size = new Vector3(size.X, size.Y - drop * rise, size.Z - 2f * drop);
            xform.Origin += Vector3.Up * (drop * rise);
        }
        return (kind, size, xform);
    }

    private static bool Gone(TownState town) =>
        town.PulledDown || !GodotObject.IsInstanceValid(town.Root) || town.Root.IsQueuedForDeletion();

    /// <summary>
    /// A building's body, not yet in the tree. Its pieces' shapes are added a few at a time and
    /// the body joins the town only once they all are.
    /// </summary>
    private static ColliderJob StartCollider(TownState town, SettlementBuilding building)
    {
        // Placed on the scenery and town layers with an empty mask, so others detect it but it
        // scans for nothing itself.
        var body = new TownBody
        {
            Name = $"SettlementBuilding{building.Id}",
            BuildingId = building.Id,
            CollisionLayer = SceneryLayer | TownLayer,
            CollisionMask = 0,
        };
        // Registered on the town before it has any shapes, so damage events reach it while it is
        // still being filled.
        town.Bodies[building.Id] = body;
        return new ColliderJob(town, building, body);
    }

    private bool StepCollider(ColliderJob job, ulong until, int pieces = int.MaxValue)
    {
        TownState town = job.Town;
        SettlementBuilding building = job.Building;
        TownBody body = job.Body;

        // When the town is gone mid-build, the body is freed outside the tree and removed from
        // Bodies only if that entry still points to this body.
        if (Gone(town))
        {
            if (town.Bodies.TryGetValue(building.Id, out TownBody? current) && current == body)
                town.Bodies.Remove(building.Id);
            body.Free();
            return true;
        }
        while (job.Next < building.Pieces.Length)
        {
            BuildPieceSolid(town, building, body, job.Next++);
            // Returns unfinished when the deadline passes, or when the piece allowance runs out
            // with pieces left; if the deadline passes on the last piece it still returns false,
            // and the next call only adds the body.
            if (Time.GetTicksUsec() >= until || --pieces <= 0 && job.Next < building.Pieces.Length) return false;
        }

        // The body and its glass join the town only after every piece is in.
        town.Root.AddChild(body);
        AddGlass(town, building);
        return true;
    }

    private void BuildPieceSolid(TownState town, SettlementBuilding building, TownBody body, int index)
    {
        PiecePlacement piece = building.Pieces[index];
        if (!ItemDatabase.Has(piece.Piece))
            return;
        ItemDefinition item = ItemDatabase.Get(piece.Piece);
        // A piece that is already down gets no door or stove, but its collider is still made and
        // switched off at once, so the piece can come back up.
        bool down = IsDown(TownDamageField.Key(building.Id, index));

        // a standing doorway hangs its door, once
        if (SettlementDoor.IsDoorway(piece.Piece) && !down &&
            !_doors.ContainsKey(SettlementDoor.Pack(building.Id, index)))
            HangDoor(town.Root, building, index, piece, item);

        // a stove is its own body, not a shape of the building's
        if (piece.Piece == "stove" && !down)
        {
            AttachStove(town.Root, building.Id, piece, item);
            return;
        }
        (BuildKind kind, Vector3 size, Transform3D xform) = Solid(piece, item);
        // Tag gets the piece index together with the body's child count from before the shapes
        // were added, the position where this piece's shapes begin.
        int shapes = body.GetChildCount();
        BuildShapes.Colliders(body, kind, size, xform);
        body.Tag(index, shapes);
        if (down) body.SetStanding(index, false);
    }

    /// <summary>
    /// Builds one building's body the way the queue does, <paramref name="piecesPerStep"/>
    /// pieces a step, and reports how many steps it took, the body, whether the body was in
    /// the tree before the last step, and whether it is still the town's. At step
    /// <paramref name="dropAfter"/> the town is pulled down.
    /// </summary>
    internal (int Frames, TownBody Body, bool Entered, bool Standing) BuildInSteps(Node3D root, SettlementBuilding building,
        int piecesPerStep, int dropAfter = int.MaxValue)
    {
        // A throwaway town state, never registered in _towns, holds the body.
        var town = new TownState { Root = root, Pictured = false };
        ColliderJob job = StartCollider(town, building);
        bool entered = false;
        for (int frames = 0; ; frames++)
        {
            // The drop happens at the start of that step, so a dropAfter of 2 lets two steps run
            // first and ends on the third.
            if (frames == dropAfter) town.PulledDown = true;
            // Frames counts the step that finished; Standing reports whether the body is still
            // registered on the town.
            if (StepCollider(job, ulong.MaxValue, piecesPerStep)) return (frames + 1, job.Body, entered, town.Bodies.ContainsKey(building.Id));
            entered |= job.Body.IsInsideTree();
        }
    }

    /// <summary>Builds one building's whole body at once.</summary>
    private void BuildOneCollider(TownState town, SettlementBuilding building) =>
        StepCollider(StartCollider(town, building), ulong.MaxValue);

    /// <summary>
    /// The glass of a building's windows: one collider per pane, on a body of its own, and
    /// outside a headless run a light behind each standing pane.
    /// </summary>
    private static void AddGlass(TownState town, SettlementBuilding building)
    {
        StaticBody3D? panes = null;
        for (int i = 0; i < building.Pieces.Length; i++)
        {
            PiecePlacement piece = building.Pieces[i];
            if (!ItemDatabase.Has(piece.Piece)) continue;
            ItemDefinition item = ItemDatabase.Get(piece.Piece);
            BuildKind kind = BuildKinds.Of(item);
            if (!BuildKinds.IsWindow(kind)) continue;

            // Glass goes on a body of its own, made only when the building has a window, with its
            // own collision layer bit and an empty mask.
            panes ??= new StaticBody3D
            {
                Name = $"SettlementGlass{building.Id}",
                CollisionLayer = 1u << 12,
                CollisionMask = 0,
            };
            long key = TownDamageField.Key(building.Id, i);
            bool down = IsDown(key);
            Vector3 size = item.WorldSize * new Vector3(piece.ScaleX, piece.ScaleY, piece.ScaleZ);
            (float width, float sill, float height) = BuildShapes.GlazingOf(kind, size);

            // The pane box is centred at the sill plus half the glazing height, in the piece's
            // unscaled placement, and takes the piece's scaled depth.
            Transform3D pane_local = Placement(piece, scaled: false)
                * new Transform3D(Basis.Identity, new Vector3(0f, sill + height * 0.5f, 0f));
            var shape = new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new(width, height, size.Z) },
                Transform = pane_local,
                Disabled = down,
            };
            panes.AddChild(shape);
            // Each pane's collider is stored by piece key so OnPieceChanged can switch it off and
            // on.
            town.Glass[key] = shape;

            if (!LaunchOptions.Headless)
            {
                // the room the light shines into is at the pane's own height
                Vector3 room = new(building.X, pane_local.Origin.Y, building.Z);
                // Stored even for a downed pane, so a light can be added when the pane is put
                // back.
                town.Panes[key] = (pane_local, room);
                if (!down) AddPaneLight(town, key, pane_local, room);
            }
        }
        if (panes is not null) town.Root.AddChild(panes);
    }

    /// <summary>A window pane's light, held under the town so it goes with it.</summary>
    private static void AddPaneLight(TownState town, long key, Transform3D pane, Vector3 room)
    {
        // At most one light per pane key.
        if (town.PaneOwners.ContainsKey(key)) return;
        // The holder is named after the key in hexadecimal and recorded in PaneOwners, which is
        // what a downed pane frees.
        var holder = new Node3D { Name = $"Pane{key:X}" };
        town.Root.AddChild(holder);
        town.PaneOwners[key] = holder;
        WindowLights.AddPane(holder, pane, room);
    }

    /// <summary>
    /// A doorway piece's door: the shared leaf and frame art, placed at the doorway, open or
    /// shut as BuildField holds it, and weathered unless the building shelters it.
    /// </summary>
    private void HangDoor(Node3D town, SettlementBuilding building, int index, PiecePlacement piece, ItemDefinition doorway)
    {
        long id = SettlementDoor.Pack(building.Id, index);
        Vector3 doorway_world = doorway.WorldSize * new Vector3(piece.ScaleX, piece.ScaleY, piece.ScaleZ);
        // Without a door item, the leaf is sized to the doorway.
        Vector3 door_world = ItemDatabase.Has(DoorItem) ? ItemDatabase.Get(DoorItem).WorldSize : doorway_world;
        Node3D? leaf = LeafArt()?.Duplicate(15) as Node3D;

        var door = SettlementDoor.Create(id, Placement(piece, scaled: false), doorway_world, leaf, door_world,
            SceneryLayer | TownLayer,
            BuildField.Current?.IsSettlementDoorOpen(id) ?? false,
            _frameArt?.Duplicate(15) as Node3D);
        town.AddChild(door);
        if (!LaunchOptions.Headless)
        {
            // The doorway itself is left out of the shelter test, as are downed pieces.
            bool roofed = BuildingShelter.IsPointSheltered(building, piece.X, piece.Y, piece.Z,
                i => i != index && !IsDown(TownDamageField.Key(building.Id, i)));
            BuildingMaterials.SetWeatherExposure(door, roofed ? 0f : 1f);
        }
        _doors[id] = door;
    }

    /// <returns>The door's leaf alone; the rest of the model is kept as the frame art.</returns>
    private Node3D? LeafArt()
    {
        if (_leafArtLoaded) return _leafArt;
        // The flag is set before loading, so a failure is not retried and LeafArt returns null
        // from then on.
        _leafArtLoaded = true;
        if (LaunchOptions.Headless || !ItemDatabase.Has(DoorItem)) return null;

        string path = ItemDatabase.Get(DoorItem).ModelPath;
        if (path.Length <= 0 || !ResourceLoader.Exists(path) ||
            GD.Load<PackedScene>(path)?.Instantiate() is not Node3D model)
        {
            GD.PrintErr($"[settlements] no model for '{DoorItem}'; doors go undrawn.");
            return null;
        }

        // Materials are applied to the whole model before the split, so the leaf and the frame
        // share them.
        BuildingMaterials.Apply(model, true);
        _leafArt = SplitDoor(model);
        _frameArt = model;
        return _leafArt;
    }

    /// <summary>
    /// Takes the node named "Leaf" out of a door model, leaving the rest as the frame.
    /// </summary>
    internal static Node3D? SplitDoor(Node3D model)
    {
        // Searched recursively through all descendants, owned or not; with no "Leaf" node the leaf
        // is null and the whole model stays as the frame.
        Node3D? leaf = model.FindChild("Leaf", recursive: true, owned: false) as Node3D;
        leaf?.GetParent()?.RemoveChild(leaf);
        model.SceneFilePath = string.Empty;
        return leaf;
    }

    /// <summary>
    /// Where a settlement piece sits in the world: turned to its forward direction and, when
    /// <paramref name="scaled"/>, scaled per axis.
    /// </summary>
    internal static Transform3D Placement(PiecePlacement piece, bool scaled)
    {
        // Forward is flattened to the XZ plane, and across is forward turned a quarter turn about
        // up: forward (0, 0, 1) gives across (1, 0, 0) and the identity basis, while forward (1,
        // 0, 0) gives across (0, 0, -1).
        var forward = new Vector3(piece.ForwardX, 0f, piece.ForwardZ);
        var across = new Vector3(piece.ForwardZ, 0f, -piece.ForwardX);
        // Scaling multiplies each basis column, so a piece scaled 2 in X is twice as wide across.
        Basis basis = scaled
            ? new Basis(across * piece.ScaleX, Vector3.Up * piece.ScaleY, forward * piece.ScaleZ)
            : new Basis(across, Vector3.Up, forward);
        return new Transform3D(basis, new Vector3(piece.X, piece.Y, piece.Z));
    }

    /// <summary>
    /// The same paint division as PaintOfPure, except that the tint is read straight from the item
    /// database.
    /// </summary>
    private static Color PaintOf(PiecePlacement piece)
    {
        if (piece.Paint == 0 || !ItemDatabase.Has(piece.Piece))
            return Colors.White;

        Color per_voxel = ItemDatabase.Get(piece.Piece).Tint;
        Color wanted = new(piece.Paint << 8 | 0xFF);
        return new Color(
            wanted.R / Mathf.Max(per_voxel.R, .05f),
            wanted.G / Mathf.Max(per_voxel.G, .05f),
            wanted.B / Mathf.Max(per_voxel.B, .05f), 1);
    }

    /// <summary>The house stairs: a row of boxes, each a step higher.</summary>
    private static PieceArt HouseStairArt()
    {
        // Steps are fitted to a 2 × HouseStairRise × 2 box; each is 2 / steps deep and 2 / steps
        // taller than the one before. With 4 steps the boxes are 0.5, 1.0, 1.5 and 2.0 m tall,
        // centred at z -0.75, -0.25, 0.25 and 0.75.
        int steps = BuildShapes.StepsFor(new Vector3(2f, HouseStairRise, 2f));
        float rise = 2f / steps, run = 2f / steps;
        Material wood = BuildingMaterials.Boards(new Color(.54f, .42f, .28f));
        var parts = new List<(Mesh, Transform3D, bool)>();
        for (int i = 0; i < steps; i++)
        {
            float height = rise * (i + 1);
            var mesh = new BoxMesh { Size = new(1.9f, height, run) };
            mesh.Material = wood;
            parts.Add((mesh, new(Basis.Identity,
                new(0, height * .5f, -1f + run * (i + .5f))), false));
        }
        return new PieceArt(parts);
    }

    /// <summary>
    /// The stove, built of boxes: four legs, a base plate, the iron body, a top plate, the
    /// flue collar, the fire door and its latch.
    /// </summary>
    private static PieceArt StoveArt()
    {
        // Materials are made once and kept in statics; the triplanar iron texture is used when
        // SurfaceTextures provides it, and the plain material otherwise.
        StandardMaterial3D matte = _stoveIron ??= new()
        {
            AlbedoColor = new Color(0.14f, 0.14f, 0.16f), Roughness = 0.65f, Metallic = 0.75f,
        };
        Material iron = SurfaceTextures.Triplanar(matte, IronSurface, 0.5f, 1.4f, false)
            ?? (Material)matte;
        StandardMaterial3D soot = _stoveTrim ??= new()
        {
            AlbedoColor = new Color(0.24f, 0.24f, 0.26f), Roughness = 0.45f, Metallic = 0.85f
        };

        var parts = new List<(Mesh, Transform3D, bool)>();
        // One leg mesh is shared by all four leg parts, at x ±0.35 and z ±0.27.
        var leg = new BoxMesh { Size = new(.07f, .14f, .07f) }; leg.Material = iron;
        foreach (float x in new[] { -.35f, .35f })
            foreach (float z in new[] { -.27f, .27f })
                parts.Add((leg, new(Basis.Identity, new(x, .07f, z)), false));
        var fireBox = new BoxMesh { Size = new(.85f, .04f, .7f) }; fireBox.Material = iron;
        parts.Add((fireBox, new(Basis.Identity, new(0, .16f, 0)), false));
        var body = new BoxMesh { Size = new(.78f, .64f, .62f) }; body.Material = iron;
        parts.Add((body, new(Basis.Identity, new(0, .5f, 0)), false));
        var top = new BoxMesh { Size = new(.84f, .05f, .68f) }; top.Material = (Material)soot;
        parts.Add((top, new(Basis.Identity, new(0, .845f, 0)), false));

        var flue = new CylinderMesh { TopRadius = .12f, BottomRadius = .13f, Height = .08f, RadialSegments = 12 };
        flue.Material = iron;
        parts.Add((flue, new(Basis.Identity, new(0, .91f, 0)), false));

        var door = new BoxMesh { Size = new(.36f, .28f, .03f) }; door.Material = (Material)soot;
        parts.Add((door, new(Basis.Identity, new(0, .5f, .325f)), false));
        var slam_latch = new BoxMesh { Size = new(.03f, .08f, .03f) }; slam_latch.Material = (Material)soot;
        parts.Add((slam_latch, new(Basis.Identity, new(.15f, .5f, .355f)), false));
        return new PieceArt(parts);
    }

    /// <summary>The stovepipe: one iron cylinder 2.5 m tall.</summary>
    private static PieceArt StovepipeArt()
    {
        StandardMaterial3D matte = _stovepipeIron ??= new()
        {
            AlbedoColor = new Color(0.13f, 0.13f, 0.15f), Roughness = 0.55f, Metallic = 0.8f,
        };
        Material iron = SurfaceTextures.Triplanar(matte, IronSurface, 0.5f, 1.4f, false)
            ?? (Material)matte;

        var parts = new List<(Mesh, Transform3D, bool)>();
        var pipe = new CylinderMesh { TopRadius = .11f, BottomRadius = .11f, Height = 2.5f, RadialSegments = 14 };
        pipe.Material = iron;
        parts.Add((pipe, new(Basis.Identity, new(0, 1.25f, 0)), false));
        return new PieceArt(parts);
    }

    /// <summary>
    /// The chimney shaft: the stone foundation's own meshes scaled into a narrow tall shaft,
    /// or a plain stone box when that model has none.
    /// </summary>
    private static PieceArt ChimneyShaftArt()
    {
        List<(Mesh Mesh, Transform3D Local, bool Pane)>? parts = PartsOf("stone_foundation");
        if (parts is { Count: > 0 })
        {
            // The foundation's parts are scaled in place by a fixed narrow, tall factor, and keep
            // their pane flags.
            var scale = Transform3D.Identity.Scaled(new Vector3(.3f, 6.25f, .3f));
            return new PieceArt(parts.Select(p => (p.Mesh, scale * p.Local, p.Pane)).ToList());
        }

        // Fallback box 2.5 m tall, centred at 1.25 m so that its base sits on the piece's origin.
        StandardMaterial3D stone = new() { AlbedoColor = new Color(0.24f, 0.23f, 0.22f), Roughness = .82f, Metallic = .15f };
        var box = new BoxMesh { Size = new(.6f, 2.5f, .6f) }; box.Material = (Material)stone;
        return new PieceArt([(box, new Transform3D(Basis.Identity, new Vector3(0f, 1.25f, 0f)), false)]);
    }

    private static void AttachStove(Node3D town, int buildingId, PiecePlacement piece, ItemDefinition item)
    {
        // The stove takes its unscaled placement; its collider is the item's world size, raised by
        // half its height so the box rests on the origin.
        Transform3D xform = Placement(piece, scaled: false);
        var body = new StoveBody
        {
            Name = $"Stove_{buildingId}",
            BuildingId = buildingId,
            StoveHeight = (float)item.WorldSize.Y,
            Transform = xform,
            CollisionLayer = SceneryLayer | TownLayer,
            CollisionMask = 0,
        };
        body.AddChild(new CollisionShape3D
        {
            Position = new Vector3(0f, item.WorldSize.Y * 0.5f, 0f),
            Shape = new BoxShape3D { Size = item.WorldSize },
        });
        // The fire is a child of the stove body and takes its building id.
        body.AddChild(new StoveFire { Name = "StoveFire", BuildingId = buildingId });
        town.AddChild(body);
    }

    private PieceArt? ArtOf(string id)
    {
        // Null entries are returned here too, so a key without a model is built and reported only
        // once.
        if (_art.TryGetValue(id, out PieceArt? art)) return art;

        // A concrete building's pieces are the plain ones' parts with the concrete materials
        // swapped in; panes keep theirs.
        bool concrete = id.EndsWith(ConcreteArt, StringComparison.Ordinal);
        // A concrete key loads the plain item's parts.
        List<(Mesh Mesh, Transform3D Local, bool Pane)>? found = PartsOf(concrete ? id[..^ConcreteArt.Length] : id);
        if (concrete && found is not null)
        {
            var twin = new List<(Mesh Mesh, Transform3D Local, bool Pane)>();
            // Pane parts keep their mesh; every other part gets the BuildingMaterials.ConcreteTwin
            // of its mesh.
            twin.AddRange(found.Select(p => p.Pane ? p : (BuildingMaterials.ConcreteTwin(p.Mesh), p.Local, p.Pane)));
            found = twin;
        }

        // An empty part list is cached as null without an error; only a missing model is reported.
        art = found is null || found.Count == 0 ? null : new PieceArt(found);
        if (found is null)
            GD.PrintErr($"[settlements] no model for '{id}'; its buildings go without it.");

        _art[id] = art;
        return art;
    }

    /// <summary>
    /// The meshes behind one thing a settlement places, at their local transforms, and whether
    /// each is a pane - or null when it has no model to show.
    /// </summary>
    internal static List<(Mesh Mesh, Transform3D Local, bool Pane)>? PartsOf(string id)
    {
        // Code-built pieces are checked first, then the item's model: a scene held by the asset
        // preloader is used if there is one, and otherwise the scene is loaded on the spot if it
        // exists.
        if (id == HouseStairs) return HouseStairArt().Parts;
        if (id == "stove") return StoveArt().Parts;
        if (id == "stovepipe") return StovepipeArt().Parts;
        if (id == "chimney_shaft") return ChimneyShaftArt().Parts;

        string path = ItemDatabase.Has(id) ? ItemDatabase.Get(id).ModelPath : string.Empty;
        PackedScene? scene = path.Length <= 0
            ? null
            : AssetPreloader.TryGetHeld(path) as PackedScene ?? (ResourceLoader.Exists(path) ? GD.Load<PackedScene>(path) : null);
        if (scene?.Instantiate() is not Node3D model) return null;

        var parts = new List<(Mesh, Transform3D, bool)>();
        BuildingMaterials.Apply(model, true);
        CollectMeshes(model, Transform3D.Identity, parts);
        // The instance is freed at once; only its meshes and transforms are kept.
        model.Free();
        return parts;
    }

    /// <summary>
    /// Every mesh under <paramref name="node"/>, with its transform relative to the root; a
    /// mesh with GI disabled counts as a pane.
    /// </summary>
    internal static void CollectMeshes(Node node, Transform3D above, List<(Mesh Mesh, Transform3D Local, bool Pane)> into)
    {
        // Transforms compose down from the root, so a mesh two levels down is placed by both
        // parents' transforms.
        foreach (Node child in node.GetChildren())
        {
            // A child that is not a Node3D is skipped together with everything under it.
            if (child is not Node3D spatial) continue;
            Transform3D local = above * spatial.Transform;
            if (spatial is MeshInstance3D { Mesh: { } mesh } instance)
                into.Add((mesh, local, instance.GIMode == GeometryInstance3D.GIModeEnum.Disabled));
            CollectMeshes(spatial, local, into);
        }
    }

    /// <summary>
    /// A part's local transform and pane flag, the only art data the worker needs.
    /// </summary>
    private readonly record struct PartMeta(Transform3D Local, bool Pane);

    /// <summary>
    /// A raised pictured town waiting for its art; its missing keys are taken from the front as
    /// they get built.
    /// </summary>
    private sealed class PendingTownPrep
    {
        public required TownState Town;
        public required IReadOnlyList<SettlementBuilding> Buildings;
        public required Queue<string> MissingArt;
    }

    /// <summary>
    /// One MultiMesh to upload: its art key and part, whether it is a pane batch, the instance rows
    /// kept for later swaps, and the packed buffer.
    /// </summary>
    private readonly record struct PendingBatch(
        TownState Town,
        string ArtKey,
        int Part,
        bool Pane,
        List<(Transform3D Xform, Color Paint, Color Custom, long Key)> Instances,
        float[] Buffer);

    /// <summary>
    /// A worker's output for one town, carried over the concurrent queue to the main thread.
    /// </summary>
    private sealed class PreparedTown
    {
        public required TownState Town;
        public required List<PendingBatch> Batches;
        public required List<(int BuildingId, Vector3 CapTop, long CapKey, long StoveKey)> Chimneys;
    }

    /// <summary>
    /// A piece's art: each mesh with its transform in the piece's space and its pane flag.
    /// </summary>
    private sealed record PieceArt(List<(Mesh Mesh, Transform3D Local, bool Pane)> Parts);

    /// <summary>
    /// Everything the event handlers need to patch one raised town.
    /// </summary>
    private sealed class TownState
    {
        public required Node3D Root;
        public bool Pictured;

        // set when the town is taken down; its background build stops at the next check
        public volatile bool PulledDown;

        /// <summary>
        /// The batches holding each piece, by damage key.
        /// </summary>
        public readonly Dictionary<long, List<Batch>> Art = new();
        // the pane batches of each building, for its stove's light
        public readonly Dictionary<int, List<(Batch Batch, long Key)>> PaneBatches = new();
        public readonly Dictionary<int, ChimneySmoke> Chimneys = new();
        /// <summary>
        /// Each building's body by building id, registered before the body is filled with shapes.
        /// </summary>
        public readonly Dictionary<int, TownBody> Bodies = new();
        /// <summary>
        /// Glass colliders by pane key.
        /// </summary>
        public readonly Dictionary<long, CollisionShape3D> Glass = new();
        /// <summary>
        /// Each pane's transform and room position, stored outside headless runs so a pane put back
        /// up can be lit again.
        /// </summary>
        public readonly Dictionary<long, (Transform3D Pane, Vector3 Room)> Panes = new();
        /// <summary>
        /// The light holder of each lit pane, by key.
        /// </summary>
        public readonly Dictionary<long, Node3D> PaneOwners = new();
    }

    /// <summary>
    /// One drawn mesh of one piece kind: its instances, with the standing ones first so a piece
    /// is taken down or put up by swapping it across the visible count, and the slot of each
    /// piece.
    /// </summary>
    private sealed class Batch
    {
        public required MultiMeshInstance3D Node;
        public required List<(Transform3D Xform, Color Paint, Color Custom, long Key)> Slots;
        public int Visible;

        public void Set(long key, bool standing)
        {
            // Returns early when the piece is not in this batch, is already in the wanted state,
            // or the node or its MultiMesh is gone.
            if (!SlotOf.TryGetValue(key, out int slot) || (slot < Visible) == standing ||
                !GodotObject.IsInstanceValid(Node) || Node.Multimesh is not { } multimesh) return;
            // Going down, the piece swaps with the last visible slot; coming up, with the first
            // hidden one. With Visible 5, taking down slot 2 swaps slots 2 and 4 and leaves
            // Visible at 4; putting it back finds it at slot 4, swaps it with itself and makes
            // Visible 5 again.
            int last = standing ? Visible : Visible - 1;

            (Slots[slot], Slots[last]) = (Slots[last], Slots[slot]);
            // Both keys' slots are updated after the swap, and both slots are written to the
            // MultiMesh.
            SlotOf[Slots[slot].Key] = slot;
            SlotOf[Slots[last].Key] = last;
            Write(multimesh, slot);
            Write(multimesh, last);
            Visible += standing ? 1 : -1;
            multimesh.VisibleInstanceCount = Visible;
            multimesh.Dispose();
        }

        public void SetCustom(long key, Color custom)
        {
            // The stored row is updated even when the node is gone, so a later Write carries the
            // new value.
            if (!SlotOf.TryGetValue(key, out int slot)) return;
            (Transform3D xform, Color paint, _, long pieceKey) = Slots[slot];
            Slots[slot] = (xform, paint, custom, pieceKey);
            if (!GodotObject.IsInstanceValid(Node) || Node.Multimesh is not { UseCustomData: true } multimesh) return;
            multimesh.SetInstanceCustomData(slot, custom);
            multimesh.Dispose();
        }

        /// <summary>Weather exposure is carried in the instance colour's alpha.</summary>
        public void SetExposure(long key, float exposure)
        {
            if (!SlotOf.TryGetValue(key, out int slot)) return;
            (Transform3D xform, Color paint, Color custom, long pieceKey) = Slots[slot];
            // A change of 0.01 or less is skipped.
            if (Mathf.Abs(paint.A - exposure) <= 0.01f) return;
            Color next = new(paint.R, paint.G, paint.B, exposure);
            Slots[slot] = (xform, next, custom, pieceKey);
            if (!GodotObject.IsInstanceValid(Node) || Node.Multimesh is not { } multimesh) return;
            multimesh.SetInstanceColor(slot, next);
            multimesh.Dispose();
        }

        /// Writes one slot's transform, colour and custom data.
        public void Write(MultiMesh multimesh, int slot)
        {
            multimesh.SetInstanceTransform(slot, Slots[slot].Xform);
            multimesh.SetInstanceColor(slot, Slots[slot].Paint);
            if (multimesh.UseCustomData) multimesh.SetInstanceCustomData(slot, Slots[slot].Custom);
        }

        /// <summary>
        /// The slot of each piece key in Slots, kept up to date with every swap.
        /// </summary>
        public readonly Dictionary<long, int> SlotOf = new();
    }

    /// <summary>
    /// One building's solid pieces going into its body, a few per frame.
    /// </summary>
    private sealed class ColliderJob
    {
        public readonly TownState Town;
        public readonly SettlementBuilding Building;
        public readonly TownBody Body;
        /// <summary>
        /// Index of the next piece to add to the body.
        /// </summary>
        public int Next;

        public ColliderJob(TownState town, SettlementBuilding building, TownBody body)
        {
            Town = town; Building = building; Body = body;
        }
    }
}
