using System;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Realms;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Map;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;


namespace Zalteno.Core.World;

/// <summary>
/// The simulation side of the world: the streamed terrain, the surface
/// height everything that needs the ground asks (props, landmarks,
/// spawning), and the edit API player digging goes through.
/// </summary>
public sealed partial class WorldRuntime : Node3D
{
    public int Seed { get; private set; } = 1337;

    /// <summary>Which kind of world this is (continent / archipelago / ...).</summary>
    public WorldPreset Preset { get; private set; } = WorldPreset.Resolve("archipelago");

    /// <summary>The seed the editor opens last world on.</summary>
    private const int EditorSeed = 1337;

    /// <summary>Heights within this of one another count as one level.</summary>
    private const float SpawnClearance = 1.0f;

    /// <summary>Steeper than this is not somewhere to spawn.</summary>
    private const float SpawnMaxSlope = 22f;

    /// <summary>Ground within this of the player must be built before the game starts.</summary>
    private const float GateDetailRadius = 64f;

    /// <summary>
    /// How long to wait for the surrounding chunks before releasing anyway. Past
    /// this the player is better off falling the last couple of metres than
    /// watching a void.
    /// </summary>
    private const double GateTimeoutSeconds = 30.0;

    /// <summary>How deep counts as open sea for land animals: wading is survivable, swimming is not.</summary>
    private const float OpenSeaDepth = 6f;

    private TerrainField? _field;
    private TerrainOverlay? _overlay;
    private TerrainSurface? _surface;
    private ChunkStreamer _streamer = null!;
    private WaterSurfaces _water = null!;
    private GrassField _grass = null!;
    private PropField _props = null!;
    private PropField _litter = null!;
    private PropField _cover = null!;
    private PropField _seabed = null!;
    private MonolithField _monoliths = null!;
    private NoteField _notes = null!;
    private SettlementStructures _structures = null!;
    private TreeField _trees = null!;
    private TreeColliders _trunks = null!;
    private BushColliders _bushes = null!;
    public BushColliders Bushes => _bushes;
    private GroundPatches _ground = null!;
    private MapTiles _mapTiles = null!;

    // The loading gate: the player is held still, inside the simulation so
    // there is no second path of its own, until the ground under it — and
    // all around it — has a collider.
    private PlayerController? _gated;
    private bool _released;
    private double _gateElapsed;
    // When each thing was first seen true during the gate, for the release line.
    private double _gateColliderAt = -1, _gateCoveredAt = -1, _gateClearAt = -1, _gateTownsAt = -1;

    /// <summary>
    /// Records when a gate condition became true and has stayed true since. A condition that drops
    /// back to false resets its time to -1, so the release log shows the last onset and not the
    /// first. If the collider appears at 2.1 s, is lost at 2.4 s and returns at 3.0 s, the log
    /// reads 3.00.
    /// </summary>
    private bool Met(ref double at, bool condition)
    {
        if (!condition) at = -1;
        else if (at < 0) at = _gateElapsed;
        return condition;
    }

    public static WorldRuntime? Current { get; internal set; }

    public TerrainField Field => _field ??= new TerrainField(new WorldSeed(Seed), Preset, true, true);

    public TerrainOverlay Overlay => _overlay ??= new TerrainOverlay();

    public TerrainSurface Surface => _surface ??= new TerrainSurface(Field, Overlay);

    /// <summary>
    /// Persistence timer. It lives on this node so the save happens at one
    /// known point rather than recursively from the terrain surface.
    /// </summary>
    private Timer? _autosaveTimer;

    /// <summary>
    /// Set once the command-line switches have been applied after the player
    /// was released, so they are applied only once.
    /// </summary>
    private bool _switchedOff;

    // How far beyond a settlement's radius the loading gate still waits for
    // its towns to be laid.
    private const float SettlementWaitMargin = 50f;

    // Alternate realms. The overworld is the procedural planet; the dungeon
    // realms live past the taproot district and answer their own heights.
    private OverworldRealm? _overworld;
    private DungeonRealm? _dungeons;

    public ChunkStreamer Streamer => _streamer;
    public WaterSurfaces Water => _water;
    public GrassField Grass => _grass;
    public PropField Props => _props;
    public PropField Litter => _litter;
    public PropField Cover => _cover;
    public PropField Seabed => _seabed;
    public MonolithField Monoliths => _monoliths;
    public NoteField Notes => _notes;
    public SettlementStructures Structures => _structures;
    public TreeField Trees => _trees;
    public TreeColliders Trunks => _trunks;
    public GroundPatches Ground => _ground;
    public MapTiles MapTiles => _mapTiles;
    /// <summary>
    /// Before _Ready this reads false, and the counts below read 0.
    /// </summary>
    public bool HasGroundCoverage => _streamer?.HasGroundCoverage ?? false;

    public int StreamerReadyCount => _streamer?.ReadyCount ?? 0;

    public int StreamerChunkCount => _streamer?.ChunkCount ?? 0;

    /// <summary>
    /// Always answerable — with no streamer or no follow target a point reads
    /// as solid, because the alternative is a system waiting on a collider
    /// that never comes.
    /// </summary>
    public bool HasCollisionAt(Vector3 position)
        => _streamer is null || _streamer.Target is null || _streamer.HasCollisionAt(position);

    public bool IsPlayerReleased => _released;

    /// <summary>
    /// True once nothing waits on the ground: the player is out of the loading
    /// gate, or there is no player in this world at all.
    /// </summary>
    public bool IsSimulationLive => _released || _gated is null;

    public void Initialise(int seed, string presetId)
    {
        // Clearing the lazy field, overlay and surface makes the next access rebuild them from the
        // new seed and preset.
        Seed = seed;
        Preset = WorldPreset.Resolve(presetId);
        _field = null;
        _overlay = null;
        _surface = null;
    }

    /// <summary>
    /// True on the machine that owns the world: hosting (itself) or solo. A
    /// joining client is false, streams from the host and saves nothing.
    /// </summary>
    public bool IsAuthority { get; set; }

    public bool TryFindSpawn(int index, out Vector3 position)
        => TryFindSpawn(index, 0, out position);

    /// <summary>
    /// Picks where a player begins.
    /// </summary>
    /// <param name="index">The player's slot, for spreading spawn points.</param>
    public bool TryFindSpawn(int index, int team, out Vector3 position)
    {
        if (LaunchOptions.SpawnAt is { } forced)
        {
            // A forced spawn gets no slope, height or monolith test. It stands one metre above the
            // terrain field's height at that point.
            position = new Vector3(forced.Item1, Field.Height(forced.Item1, forced.Item2) + 1f, forced.Item2);
            return true;
        }

        // A world with a showroom starts every player in front of it, spread
        // out by slot.
        if (Field.Civil.Showroom is { } room)
        {
            // Slots fan out sideways in 2 m steps. (index % 8 - 3.5) * 2 gives -7 m for slot 0 up
            // to +7 m for slot 7, and slot 8 lands on slot 0's spot.
            float x = (float)(room.X + ((index % 8) - 3.5f) * 2f);
            float z = (float)(room.Z - 18f);
            position = new Vector3(x, Field.Height(x, z) + 1f, z);
            return true;
        }

        // Otherwise one of a handful of camps, chosen by team and slot.
        if (CampSites.TrySpawn(Field, team, index, out var camp))
        {
            position = camp + Vector3.Up * 1.0f;
            return true;
        }

        // Best terrain first, then anywhere else dry, and only then anywhere
        // at all.
        if (TrySpawnPass(index, maxSlope: 16f, minHeight: 2f, maxHeight: 45f, out position)
            || TrySpawnPass(index, maxSlope: 26f, minHeight: 1.5f, maxHeight: 200f, out position)
            || TrySpawnPass(index, maxSlope: 90f, minHeight: 1.0f, maxHeight: float.MaxValue, out position))
            return true;

        GD.PrintErr("[world] no spawnable ground on the start island; falling back to the origin.");
        // The origin is still handed back as a position; false only tells the caller no pass
        // succeeded.
        position = new Vector3(0, Field.Height(0, 0) + 1, 0);
        return false;
    }

    private bool TrySpawnPass(int index, float maxSlope, float minHeight, float maxHeight, out Vector3 position)
    {
        // A pass tries up to 1000 candidates, so three failed passes cost up to 3000 height
        // samples before the origin fallback.
        const int maxAttempts = 1000;
        for (int i = 0; i < maxAttempts; i++)
        {
            // Each slot walks the same spiral, starting four candidates further out. Slot 0 tries
            // n = 1, 2, 3 and so on, while slot 2 starts at n = 9, so later slots reuse candidates
            // of earlier ones.
            int n = index * 4 + i + 1; // golden-angle spiral: candidates spread outward
            const float goldenAngle = 2.399963f;
            // The radius grows with the square root of n, so candidates cover area evenly. n = 1
            // is 25 m out, n = 4 is 50 m, and n = 1000 is about 790 m.
            float radius = 25f * MathF.Sqrt(n);
            float x = MathF.Cos(n * goldenAngle) * radius;
            float z = MathF.Sin(n * goldenAngle) * radius;

            float height = Field.Height(x, z);
            if (height < minHeight || height > maxHeight) continue;
            // A limit of 90 degrees means any slope, and the slope sample is skipped.
            if (maxSlope < 90f && Field.SlopeDegrees(x, z) > maxSlope) continue;
            if (MonolithSites.Covers(Field, x, z, 6f)) continue;

            position = new Vector3(x, height + 1f, z);
            return true;
        }

        position = Vector3.Zero;
        return false;
    }


    public override void _Ready()
    {
        Current = this;
        // Warm up the gun effects' materials ahead of the first shot.
        if (GunFxWarmup.Wanted())
            AddChild(new GunFxWarmup { Name = "GunFxWarmup" });

        GD.Print($"[world] seed {Seed}, preset '{Preset.Id}' ({Preset.Fingerprint:X8}), "
            + "generator 0");

        // Plan the settlement network off the main thread now, so the builds
        // that need it wait on the one shared, once-only computation.
        var heads = Field;
        // Field is read here on the main thread, so the task works on an instance that already
        // exists and never triggers the lazy construction itself.
        _ = Task.Run(() => heads.Civil.Report);

        // The preset's calendar, where a clock exists.
        var clock = TimeManager.Instance;
        if (clock is not null)
            clock.DaysPerYear = Preset.DaysPerYear;

        if (IsAuthority)
        {
            // A forced time of day from the command line beats the saved one.
            bool forcedTime = LaunchOptions.TimeOfDay >= 0f;

            // A fresh world starts its calendar anew; an existing one keeps its saved moment.
            bool hasSave = WorldSave.TryReadHeader(Preset.Id, Seed, out var saved);
            // A forced time skips both the fresh start and the saved moment. A save whose time is
            // negative neither starts a new calendar nor restores one.
            if (!forcedTime && !hasSave)
                TimeManager.Instance?.StartNewWorld();

            // A save records the moment it was taken, so quitting mid-day does not
            // restart the year — and the server going away overnight is not a pause
            // either. Real gap since the last save, scaled, within a cap.
            if (!forcedTime && hasSave && saved.TotalInGameSeconds >= 0)
            {
                double restored = saved.TotalInGameSeconds;
                // With no recorded save moment there is no gap to measure, so the saved time is
                // restored unchanged.
                if (saved.SavedUnix > 0 && TimeManager.Instance is { } clock2)
                {
                    const double secondsPerDay = 86400.0;
                    // The real gap in seconds, scaled and capped, becomes in-game time at
                    // secondsPerDay / RealSecondsPerInGameDay in-game seconds per real one. At
                    // 1440 real seconds per in-game day, one real second is 60 in-game seconds.
                    double offline = Catchup.OfflineAdvance(
                        Time.GetUnixTimeFromSystem() - saved.SavedUnix,
                        LaunchOptions.OfflineCatchupScale,
                        LaunchOptions.OfflineCatchupCapDays,
                        secondsPerDay / clock2.RealSecondsPerInGameDay);
                    if (offline > 0)
                    {
                        GD.Print($"[world] offline catch-up: {offline / 3600.0:0.0} in-game hours pass while the server was down");
                        restored += offline;
                    }
                }
                TimeManager.Instance?.LoadSavedTime(restored);
            }

            var restoredTiles = WorldSave.Load(Field, Overlay);
            if (restoredTiles > 0)
                GD.Print($"[world] restored {restoredTiles} edited terrain tile(s) from disk");

            _autosaveTimer = new Timer { Name = "Autosave", OneShot = true, Autostart = false };
            AddChild(_autosaveTimer);
            _autosaveTimer.Timeout += OnAutosaveTimer;
            // Only the authority autosaves; a client never creates this timer.
            _autosaveTimer.Start(SecondsUntilNextRealHour());
        }

        // Ground decay ticks on every machine, host or client.
        var decayTimer = new Timer { Name = "Regrowth", Autostart = true, WaitTime = 10.0 };
        // Not one-shot, so it repeats every 10 seconds without being re-armed.
        AddChild(decayTimer);
        decayTimer.Timeout += OnRegrowthTimer;

        TerrainMaterial.Bind(Field);

        _streamer = new ChunkStreamer { Name = "Terrain" };
        AddChild(_streamer);
        _streamer.Bind(Surface, TerrainMaterial.Shared);

        if (!LaunchOptions.Headless)
        {
            // The terrain's shadows, bound to the same surface the streamer uses.
            var shadows = new TerrainShadowField { Name = "TerrainShadows" };
            AddChild(shadows);
            shadows.Bind(Surface);

            // The tracks vehicles and feet leave across snow and sand.
            AddChild(new SkidMarks { Name = "SkidMarks" });
            AddChild(new SnowTracks { Name = "SnowTracks" });
            // The buildings' lit windows.
            AddChild(new WindowLights { Name = "WindowLights" });
        }

        _water = new WaterSurfaces { Name = "Water" };
        AddChild(_water);
        _water.Bind(Field);

        _grass = new GrassField { Name = "Grass" };
        AddChild(_grass);
        _grass.Bind(Surface);

        _props = new PropField { Name = "Props" };
        AddChild(_props);
        _props.Bind(Surface);

        // The ground litter in its own field, with a small radius and range.
        _litter = new PropField
        {
            Name = "Litter", Litter = true, TileSize = 32f, Radius = 32f,
            UpdateMoveThreshold = 6f, UploadBudgetUsec = 1500,
        };
        AddChild(_litter);
        _litter.Bind(Surface);

        // The shrub cover in its own field, reaching further than the litter.
        _cover = new PropField
        {
            Name = "Cover", Cover = true, TileSize = 48f, Radius = 40f,
            UpdateMoveThreshold = 8f, UploadBudgetUsec = 1500,
        };
        AddChild(_cover);
        _cover.Bind(Surface);

        // The seabed props.
        _seabed = new PropField
        {
            Name = "Seabed", Seabed = true, TileSize = 32f, Radius = 56f,
            UpdateMoveThreshold = 8f, UploadBudgetUsec = 1500,
        };
        AddChild(_seabed);
        _seabed.Bind(Surface);

        _trees = new TreeField { Name = "Trees" };
        AddChild(_trees);
        _trees.Bind(Surface);

        _trunks = new TreeColliders { Name = "TreeColliders" };
        AddChild(_trunks);
        _trunks.Bind(Surface);

        _bushes = new BushColliders { Name = "BushColliders" };
        AddChild(_bushes);
        _bushes.Bind(Surface);

        _ground = new GroundPatches { Name = "GroundPatches" };
        AddChild(_ground);
        _ground.Bind(Surface);

        // The in-game map, painted from this world's terrain and its edits.
        _mapTiles = new MapTiles { Name = "MapTiles" };
        AddChild(_mapTiles);
        _mapTiles.Bind(Field, Overlay);

        var stones = new StoneScatter { Name = "StoneScatter" };
        AddChild(stones);
        stones.Bind(Surface);

        var deposits = new DepositScatter { Name = "DepositScatter" };
        AddChild(deposits);
        deposits.Bind(Surface);

        _monoliths = new MonolithField { Name = "Monoliths" };
        AddChild(_monoliths);

        var camps = new CampField { Name = "Camps" };
        AddChild(camps);
        camps.Build(Field, HeightAt);

        _notes = new NoteField { Name = "Notes" };
        AddChild(_notes);

        _structures = new SettlementStructures { Name = "SettlementStructures" };
        AddChild(_structures);

        AddChild(BuildOcean());
    }

    public override void _Process(double delta)
    {
        UpdateLoadingGate(delta);

        // Travel detail needs the camera and where the player is. See TravelDetail.
        var camera = GetViewport()?.GetCamera3D();
        if (camera is not null)
        {
            var cam = camera.GlobalPosition;
            // Falls back to the camera when there is no follow target or it has been freed.
            Vector3 rig = _streamer?.Target is { } t && GodotObject.IsInstanceValid(t)
                ? t.GlobalPosition : cam;
            TravelDetail.Update(cam, rig, HeightAt((float)cam.X, (float)cam.Z), (float)delta);
            TreeMaterial.FollowTravel();
        }

        // Once the player is released, apply the command-line switches, once.
        if (_released && !_switchedOff)
        {
            _switchedOff = true;
            SwitchOff();
        }
    }

    /// <summary>
    /// Applies the <c>--world-off=key,key</c> command-line switches: each key
    /// names a top-level child of this node, case-insensitive, which is
    /// stopped and hidden. Launching without the key leaves it running.
    /// </summary>
    private void SwitchOff()
    {
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            if (!arg.StartsWith("--world-off=")) continue;
            // This takes what follows the 12-character "--world-off=" prefix. Empty entries from
            // doubled or trailing commas are dropped, and several such arguments all apply.
            var keys = arg[12..].Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (string key in keys)
            {
                string result = SetSystemActive(key, false);
                if (result.StartsWith("no system"))
                    GD.PrintErr($"[world] --world-off: {result}");
                else
                    GD.Print($"[world] --world-off: {result}");
            }
        }
    }

    /// <summary>
    /// Stops (or restarts) one child system and hides (or shows) it.
    /// <see cref="ProcessModeEnum.Disabled"/> covers the whole subtree of a
    /// stopped system, and <c>Visible = false</c> takes a 3D one out of the
    /// scene too.
    /// </summary>
    public string SetSystemActive(string name, bool active)
    {
        foreach (var child in GetChildren())
        {
            // Only the first child whose name matches is switched. The names are the ones given in
            // _Ready, such as "Grass" or "Ocean".
            if (!string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            // Inherit rather than a fixed mode hands a restarted child back to whatever process
            // mode this node has.
            child.ProcessMode = active ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
            if (child is Node3D spatial) spatial.Visible = active;
            return active ? $"{child.Name} running and shown" : $"{child.Name} stopped and hidden";
        }
        return $"no system '{name}'";
    }

    public override void _ExitTree()
    {
        // The last save, even if the autosave timer never fired.
        Save();
        // Current is cleared only if it still points here, so a newer runtime that registered
        // itself is kept.
        if (Current == this) Current = null;
    }

    /// <summary>
    /// Writes the world's state to disk.
    /// </summary>
    public void Save(string label = "auto")
    {
        if (!IsAuthority) return; // the host whose world this is writes; a client receives
        FellField.Current?.Save();
        SalvageField.Current?.Save();
        FurnitureField.Current?.Save();
        StoveField.Current?.Save();
        BerryField.Current?.Save();
        BushCutField.Current?.Save();
        StoneField.Current?.Save();
        DepositField.Current?.Save();
        DropField.Current?.Save();
        BuildField.Current?.Save();
        AnimalField.Current?.Save();
        VehicleField.Current?.Save();
        WorldSave.Save(Field, Overlay, label);
    }

    private void OnAutosaveTimer()
    {
        // Background priority for the writes this save makes.
        using (SafeFile.BackgroundWrites())
            Save();
        // The timer is one-shot and re-armed after each save, so every wait is measured afresh
        // from the clock and a slow save does not push later ones off the hour.
        _autosaveTimer?.Start(SecondsUntilNextRealHour());
    }

    /// <summary>
    /// Seconds until the next real-hour mark — matched to the real machine clock,
    /// so the save lands on the hour rather than drifting from wherever the last
    /// save happened. Within a second of the mark, schedule a full hour ahead.
    /// </summary>
    private static double SecondsUntilNextRealHour()
    {
        var t = Time.GetTimeDictFromSystem();
        int minute = t["minute"].AsInt32();
        int second = t["second"].AsInt32();
        // At 14:42:15 this is 3600 - 2535 = 1065 seconds.
        double remaining = 3600.0 - (minute * 60 + second);
        return remaining < 1.0 ? 3600.0 : remaining;
    }


    private void OnRegrowthTimer()
    {
        // Small nudge each tick, so damage heals over time.
        if (!Overlay.DecayDamage(0.05f, out var touched)) return;

        // Slightly inflated so colliders pick up shards standing on the edge.
        var area = new Rect2(
            touched.Position.X - 1, touched.Position.Y - 1,
            touched.Size.X + 2, touched.Size.Y + 2);

        _streamer?.Invalidate(area);
        _grass?.Invalidate(area);
        _props?.Invalidate(area);
        _litter?.Invalidate(area);
        _cover?.Invalidate(area);
        _seabed?.Invalidate(area);
        GetNode<StoneScatter>(Interned.Path("StoneScatter"))?.Invalidate(area);
        GetNode<DepositScatter>(Interned.Path("DepositScatter"))?.Invalidate(area);
        _mapTiles?.Invalidate(area);
        FellField.Current?.Invalidate(area);
        DropField.Current?.Invalidate(area);
    }

    public void FollowWith(Node3D target)
    {
        // Before _Ready there is no streamer, so the call is ignored, gate included.
        if (_streamer is null) return;
        _streamer.Target = target;
        if (_water is not null) _water.Target = target;
        if (_grass is not null) _grass.Target = target;
        if (_props is not null) _props.Target = target;
        if (_litter is not null) _litter.Target = target;
        if (_cover is not null) _cover.Target = target;
        if (_seabed is not null) _seabed.Target = target;
        if (_trees is not null) _trees.Target = target;
        if (_trunks is not null) _trunks.Target = target;
        if (_bushes is not null) _bushes.Target = target;
        if (_ground is not null) _ground.Target = target;
        GetNode<StoneScatter>(Interned.Path("StoneScatter")).Target = target;
        GetNode<DepositScatter>(Interned.Path("DepositScatter")).Target = target;
        if (_monoliths is not null) _monoliths.Target = target;
        if (_notes is not null) _notes.Target = target;
        if (_structures is not null) _structures.Target = target;

        // A player as the follower is held at the loading gate below.
        if (target is PlayerController player)
        {
            _gated = player;
            _released = false;
            _gateElapsed = 0;
            _gateColliderAt = _gateCoveredAt = _gateClearAt = _gateTownsAt = -1;
            player.Simulated = false;
            if (_streamer is not null)
                _streamer.Loading = true;
        }
    }

    /// <summary>
    /// Holds a player who has arrived on ground that is still assembling.
    ///
    /// Releasing the player is permission to move, and it must not be given out
    /// early: a body falling through collision that does not exist yet takes an
    /// enormous, frame-rate-dependent step the moment the collider appears, and
    /// what it lands on depends on the machine. Holding is inside the simulation
    /// rather than a second path, so it introduces none.
    /// </summary>
    private void UpdateLoadingGate(double delta)
    {
        // Once released, or with no player or no streamer, the gate does nothing.
        if (_released || _gated is null || _streamer is null) return;
        if (!GodotObject.IsInstanceValid(_gated)) { _gated = null; return; }

        _gateElapsed += delta;
        var position = _gated.GlobalPosition;
        // Velocity and height are overwritten every frame while held, so nothing moves the player
        // until Simulated is set back.
        _gated.Velocity = Vector3.Zero;

        float ground = HeightAt((float)position.X, (float)position.Z);
        // Keep the player at least a metre above the ground while held.
        float floor = (float)Mathf.Max(position.Y, ground + 1f);
        _gated.GlobalPosition = new Vector3(position.X, floor, position.Z);
        // The position was set directly, so interpolation is reset to keep the rendered body from
        // sliding between the old spot and the new one.
        _gated.ResetPhysicsInterpolation();

        // A player over open sea is not falling onto anything, so the collider
        // test passes there at once. Read from the world's own height, so it is
        // true on the first frame of the gate.
        bool swimming = ground < -6f;
        bool stoodOnSomething = Met(ref _gateColliderAt, swimming
            || (_streamer.HasCollisionAt(position)
                && _streamer.IsDetailReadyAt(position, GateDetailRadius)));

        bool covered = Met(ref _gateCoveredAt, _streamer.HasGroundCoverage);

        // No stand-ins left around the player.
        bool clear = Met(ref _gateClearAt, _streamer.IsClearOfStandIns(position, GateDetailRadius));

        // The towns nearby being laid — only when the player is near a
        // settlement, and capped at a few seconds.
        bool townsLaid = Met(ref _gateTownsAt, Field.Civil.BuildingsReady
            || !NearSettlement(position) || _gateElapsed >= 3.5);

        // In a realm that does not need terrain the overworld's holds are
        // beside the point; make sure the chamber the player is in is built.
        bool volumeArrival = !RealmAt((float)position.X, (float)position.Z).NeedsTerrain
            && RootField.Current?.Chambers != null;
        if (volumeArrival
            && TaprootChamber.TryAt(ChamberDistrictX, Seed,
                (float)position.X, (float)position.Z, out int ci, out int cj))
            RootField.Current!.Chambers!.Ensure(ci, this, cj);

        bool ready = volumeArrival ||
            (stoodOnSomething && covered && clear && townsLaid);
        // Not ready and under 30 s means keep holding. From here on the player is released,
        // whether ready or not.
        if (!ready && _gateElapsed < GateTimeoutSeconds) return;

        // Spawns that were asked for while loading are handled here.
        BuildField.Current?.FlushPendingSpawnsNear(position, 100f);
        // Warm the structures up and build their pending colliders before release.
        Structures?.WarmFirstUse();
        Structures?.FlushPendingCollidersNear(position, 120f);

        if (!ready)
            GD.PrintErr($"[world] loading gate gave up after {GateTimeoutSeconds:0}s with "
                + $"{_streamer.ReadyCount}/{_streamer.ChunkCount} chunks ready; releasing anyway.");
        else
            GD.Print($"[world] ground ready after {_gateElapsed:0.00}s "
                + $"({_streamer.ReadyCount}/{_streamer.ChunkCount} chunks built, "
                + $"towns {(Field.Civil.BuildingsReady ? "laid" : "still being laid")}; "
                + $"collider {_gateColliderAt:0.00}s, view covered {_gateCoveredAt:0.00}s, "
                + $"stand-ins cleared {_gateClearAt:0.00}s, towns {_gateTownsAt:0.00}s); "
                + $"releasing the player.");
        if (ready)
        {
            var report = Field.Civil.Report;
            GD.Print($"[world] {report.Cities} cities, {report.Villages} villages, "
                   + $"{report.TarmacRoads} tarmac and {report.GravelRoads} gravel roads, "
                   + $"planned in {report.Milliseconds:0} ms");
        }

        // Setting _released ends the gate until FollowWith re-arms it. The next _Process then
        // applies the command-line switches.
        _gated.Simulated = true;
        _released = true;
        _streamer.Loading = false;
    }

    /// <summary>
    /// Whether the player is close enough to a settlement that the loading
    /// gate waits for its towns.
    /// </summary>
    private bool NearSettlement(Vector3 position)
    {
        foreach (var settlement in Field.Civil.Settlements)
        {
            // Squared distances avoid a square root. A 150 m settlement is waited on within 200 m,
            // compared as 40000.
            float reach = settlement.Radius + SettlementWaitMargin;
            float ox = (float)(settlement.X - position.X);
            float oz = (float)(settlement.Z - position.Z);
            if (ox * ox + oz * oz < reach * reach) return true;
        }
        return false;
    }

    public float HeightAt(float x, float z) => RealmAt(x, z).HeightAt(x, z);

    /// <summary>
    /// The shared district boundary the dungeon realms are placed from.
    /// </summary>
    public float ChamberDistrictX => TaprootChamber.DistrictX(Preset);

    /// <summary>The planet's terrain, as a realm — see <see cref="RealmAt"/>.</summary>
    public OverworldRealm Overworld => _overworld ??= new OverworldRealm(
        (x, z) => Surface.Height(x, z));

    /// <summary>
    /// The dungeon realms, rebuilt whenever the seed or the boundary changes.
    /// </summary>
    public DungeonRealm Dungeons
        => (_dungeons != null && _dungeons.Seed == Seed && _dungeons.DistrictX == ChamberDistrictX)
            ? _dungeons
            : _dungeons = new DungeonRealm(ChamberDistrictX, Seed);

    /// <summary>
    /// Which realm owns a horizontal position. Everything that asks "how
    /// high am I" goes through this, so a player in the chambers stops
    /// colliding with the planet above them. Positions short of the district
    /// boundary skip the dungeon test and go straight to the overworld.
    /// </summary>
    public IRealm RealmAt(float x, float z)
    {
        // The dungeon test starts 96 m short of the district boundary. Any smaller x answers from
        // the overworld without asking the dungeons.
        if (x >= ChamberDistrictX - 96f && Dungeons.Contains(x, z))
            return Dungeons;
        return Overworld;
    }

    public BiomeTable.Biome BiomeAt(float x, float z) => Surface.SurfaceBiome(x, z);

    public void ApplyEdit(float centreX, float centreZ, float radius, float strength, float limit)
    {
        var area = Overlay.ApplyBrush(centreX, centreZ, radius, strength, limit);
        if (area is null) return;

        InvalidateGround(area.Value.X, area.Value.Z, area.Value.Width, area.Value.Depth);
    }

    public void FlattenEdit(float centreX, float centreZ, float radius, float target, float speed, float limit)
    {
        var area = Overlay.FlattenBrush(centreX, centreZ, radius, target, speed, limit, Field.Height);
        if (area is null) return;

        InvalidateGround(area.Value.X, area.Value.Z, area.Value.Width, area.Value.Depth);
    }

    public void RestoreEdit(float centreX, float centreZ, float radius, float speed)
    {
        var area = Overlay.RestoreBrush(centreX, centreZ, radius, speed);
        if (area is null) return;

        InvalidateGround(area.Value.X, area.Value.Z, area.Value.Width, area.Value.Depth);
    }

    /// <summary>
    /// Puts a streamed tile back exactly as another machine sent it, and
    /// repairs everything built on that ground.
    /// </summary>
    public void RestoreTile(int tileX, int tileZ, int revision, ReadOnlySpan<float> samples)
    {
        Overlay.Restore(tileX, tileZ, revision, samples, default);
        // Tiles are 64 m on a side here, so tile (2, -1) covers x 128 to 192 and z -64 to 0.
        InvalidateGround(tileX * 64, tileZ * 64, 64f, 64f);
    }

    public void InvalidateFoliage(Rect2 area)
    {
        _grass?.Invalidate(area);
        _props?.Invalidate(area);
        _litter?.Invalidate(area);
        _cover?.Invalidate(area);
        _seabed?.Invalidate(area);
        _bushes?.Invalidate(area);
        BerryField.Current?.Invalidate(area);
    }

    private void InvalidateGround(float x, float z, float width, float depth)
    {
        // Slightly inflated so colliders pick up shards standing on the edge.
        var area = new Rect2(x - 1, z - 1, width + 2, depth + 2);

        _streamer?.Invalidate(area);
        _grass?.Invalidate(area);
        _props?.Invalidate(area);
        _litter?.Invalidate(area);
        _cover?.Invalidate(area);
        _seabed?.Invalidate(area);
        _bushes?.Invalidate(area);
        _trees?.Invalidate(area);
        GetNode<StoneScatter>(Interned.Path("StoneScatter"))?.Invalidate(area);
        GetNode<DepositScatter>(Interned.Path("DepositScatter"))?.Invalidate(area);
        _mapTiles?.Invalidate(area);
        BuildField.Current?.GroundChanged(area);
        FellField.Current?.Invalidate(area);
        DropField.Current?.Invalidate(area);
    }

    private WaterSystem BuildOcean()
    {
        // A box of water well past the world's edge, from sea level down to
        // twice the ocean floor's depth. Layer 16 is still water; it detects nothing.
        float size = (Preset.WorldRadius + Preset.EdgeFalloff) * 2.5f;
        float depth = MathF.Abs(Preset.OceanFloor) * 2f;
        var ocean = new WaterSystem
        {
            Name = "Ocean",
            CollisionLayer = 16,
            CollisionMask = 0,
            WaterLevel = 0.0f,
        };
        ocean.AddChild(new CollisionShape3D
        {
            Name = "Volume",
            Shape = new BoxShape3D { Size = new Vector3(size, depth, size) },
            Position = new Vector3(0, -depth * 0.5f, 0),
        });
        return ocean;
    }
}
