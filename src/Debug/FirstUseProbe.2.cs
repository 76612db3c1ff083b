using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Debug;

/// <summary>
/// Measures what a feature costs the first time it runs. Enabled with --perffirst.
///
/// Every feature that loads, compiles or allocates on first use gets one timed call and then the very same
/// call again, so what it cost the first time shows up as the difference. Each is undone (or, where nothing
/// can be undone, accepted once and judged by the second call alone).
/// </summary>
public sealed partial class FirstUseProbe : Node
{
    const int WatchFrames = 14;
    const int SettleFrames = 90;

    readonly List<(string Name, Action Run, Action Undo)> _steps = new();
    int _step = -1;
    int _frames;
    double _callMs;
    double _worst;
    readonly List<double> _before = new();
    ulong _last;
    double _settled;
    bool _built;
    bool _preloadWasFinished;
    long _pendingRemoval = -1;
    Node3D _spawned;
    Control _probeBag;

    public static bool Requested() => OS.GetCmdlineUserArgs().Contains("--perffirst");

    public override void _Ready() => ProcessMode = ProcessModeEnum.Always;

    public override void _Process(double delta)
    {
        ulong now = Time.GetTicksUsec();
        // The very first frame has no previous tick, so it counts as 0 ms rather than the whole
        // time since startup.
        double frameMs = _last == 0 ? 0 : (now - _last) / 1000.0;
        _last = now;

        if (!_built)
        {
            // Everything settles breaks at startup (the preloader and the first host compile); a watch
            // taken over it scores the startup, not the feature.
            var run = WorldRuntime.Current;
            if (run == null || !run.IsPlayerReleased || !AssetPreloader.Finished ||
                GameSession.Current == null || Viewport() == null) return;
            _settled += delta;
            // Four seconds of delta must pass with all the conditions above holding; the total is
            // never reset if one of them lapses.
            if (_settled < 4.0) return;
            _built = true;
            // A held count of zero is reported as the preloader being off, even though Finished
            // was already true.
            _preloadWasFinished = AssetPreloader.HeldCount > 0;
            GD.Print("FIRST start: preloader " + (_preloadWasFinished ? $"on, {AssetPreloader.HeldCount} held" : "off"));
            BuildSteps();
            // A negative frame count means quiet; it counts up to 0, and reaching 0 starts the
            // next step.
            _frames = -SettleFrames;     // first a quiet stretch, to score the steady state against
            return;
        }

        if (_step >= _steps.Count) return;

        if (_frames < 0) // quiet, not yet timing
        {
            // Only the last 30 of the 90 quiet frames feed the idle baseline, so the tail of the
            // previous step's cleanup stays out of it.
            if (_frames >= -30) _before.Add(frameMs);
            _frames++;
            return;
        }

        if (_frames == 0)
        {
            _step++;
            if (_step >= _steps.Count) { GD.Print("FIRST done"); GetTree().Quit(); return; }
            ulong t0 = Time.GetTicksUsec();
            // A failing step is logged and still watched and undone, so one broken feature does
            // not stop the run.
            try { _steps[_step].Run(); }
            catch (Exception e) { GD.PrintErr($"FIRST {_steps[_step].Name} failed: {e.Message}"); }
            // Call time covers only the synchronous Run; work deferred to later frames shows up in
            // the worst frame instead.
            _callMs = (Time.GetTicksUsec() - t0) / 1000.0;
            _worst = 0;
            _frames = 1;
            return;
        }

        _worst = Math.Max(_worst, frameMs);
        // The worst frame is taken over frames 1 through 14 after the call, so the call's own
        // frame is the first one counted.
        if (++_frames > WatchFrames)
        {
            // The idle median is the middle of up to 30 sorted quiet-frame times, taken from the
            // last 30 frames of the 90-frame settle; with 30 samples it is index 15. An empty list
            // scores idle as 0.
            double idle = _before.Count > 0 ? _before.OrderBy(v => v).ElementAt(_before.Count / 2) : 0;
            var finished = _steps[_step];
            GD.Print($"FIRST {finished.Name,-34} call {_callMs,7:F1} ms | worst frame {_worst,7:F1} ms (idle median {idle:F1})");
            // Undo runs only after the watch, so freeing the spawned node does not land inside the
            // measured frames.
            finished.Undo?.Invoke();
            _before.Clear();
            _frames = -SettleFrames;
        }
    }

    Viewport Viewport() => GetViewport();

    void BuildSteps()
    {
        var items = ItemDatabase.All.ToList();

        // The first of something is the cost being asked about; a second placement is the same model again
        // and would only say the model was already cached.
        var oneOfEach = items
            .Where(HasModel)
            .GroupBy(i => i.Category).Select(g => g.First())
            .Take(7).ToList();
        // Up to four buildable items that have a model, plus at most one buildable item without
        // one.
        var buildables = items.Where(i => i.IsBuildable && HasModel(i)).Take(4).ToList();
        var brokenModel = items.FirstOrDefault(i => i.IsBuildable && !HasModel(i));

        foreach (var item in oneOfEach)
            AddTwice($"drop {item.Id}", () => Drop(item));

        // One without a compiled model, to split the payload's parse cost from the model's.
        foreach (var item in buildables.Concat(brokenModel != null ? new[] { brokenModel } : Array.Empty<ItemDefinition>()))
            AddTwice($"build {item.Id}", () => Build(item));

        foreach (var spec in VehicleSpec.All.Values.Take(3))
            AddTwice($"vehicle {spec.Id}", () => PlaceVehicle(spec.Id));

        AddTwice("fx sparks", () => ImpactFX.Sparks(Ahead(), Vector3.Up, 24, 6f, 55f, 0.45f));
        AddTwice("fx dust", () => ImpactFX.Dust(Ahead(), Vector3.Up, new Color(0.6f, 0.55f, 0.45f), 1.2f, 6, 1.2f, 1.5f, -0.6f, 0.55f));
        AddTwice("fx fireball", () => ImpactFX.Fireball(Ahead(), 1.5f, 0.9f, 18, 1.4f));
        AddTwice("fx hot core", () => ImpactFX.HotCore(Ahead(), 1.5f, 0.28f));
        AddTwice("fx flash", () => ImpactFX.Flash(Ahead(), Colors.Orange, 4f, 8f, 0.2f));
        AddTwice("fx shockwave", () => ImpactFX.Shockwave(Ahead(), 6f, 0.6f, 1f));
        AddTwice("fx explosion", () => ImpactFX.Explosion(Ahead(), 1f));
        AddTwice("fx debris wood", () => DebrisFX.Spawn(DebrisFX.Material.Wood, Ahead(), Vector3.Up, 1f, 1f));
        AddTwice("fx debris stone", () => DebrisFX.Spawn(DebrisFX.Material.Stone, Ahead(), Vector3.Up, 1f, 1f));

        // Nothing loads a terrain texture outside terrain.tscn, so the first trim building pays for it.
        foreach (string texture in new[] { "boards", "stone", "shingles", "concrete" })
            AddOnce($"texture {texture} (cached={Cached(texture)})",
                () => { ResourceLoader.Load<Texture2D>($"res://Assets/Building/Textures/{texture}_albedo.png", null, ResourceLoader.CacheMode.Reuse); ResourceLoader.Load<Texture2D>($"res://Assets/Building/Textures/{texture}_normal.png", null, ResourceLoader.CacheMode.Reuse); });

        // Opening either screen rasterises a slot's icon the first time a slot needs it.
        AddTwice("crafting screen open", () => OpenScreen(bag => new CraftingScreen { Name = "ProbeCrafting", Inventory = bag, OnClose = () => { } }));
        AddTwice("inventory screen open", () => OpenScreen(bag => new InventoryScreen { Name = "ProbeBag", Inventory = bag, OnClose = () => { } }));

        // Most items ship no authored icon, so opening a screen draws one ("Drawn" below) on first ask --
        // once per OPEN before, which is how the hotbar froze for half a second every time you equipped
        // something.
        // An item that really carries an icon is loaded rather than drawn, and would say nothing about the
        // first ask's cost.
        int drawn = items.Count(i => i.IconPath.Length == 0 || !ResourceLoader.Exists(i.IconPath));
        GD.Print($"FIRST {items.Count} items, {drawn} have no authored icon and are drawn on first ask");
        // This throws if every item has an authored icon that exists.
        var one = items.First(i => i.IconPath.Length == 0 || !ResourceLoader.Exists(i.IconPath));
        AddTwice($"item icon, one ({one.Id})", () => ItemIcons.For(one));
        AddTwice("item icons, all", () => { foreach (var item in items) ItemIcons.For(item); });

        string only = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--perffirst-only="));
        if (only != null)
        {
            // Measuring the icon path once per item inside the same run shows the second draw is a cache hit
            // from the first, not the steady cost.
            string prefix = only["--perffirst-only=".Length..];
            // Filtering happens after both halves are added, so a prefix that matches a name keeps
            // its [first] and [again] pair together.
            _steps.RemoveAll(s => !s.Name.Contains(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// This is read when the step is built, before any step has run, so the label shows whether the
    /// texture was cached at the start.
    /// </summary>
    static bool Cached(string texture) => ResourceLoader.HasCached($"res://Assets/Building/Textures/{texture}_albedo.png");

    internal static bool HasModel(ItemDefinition i) => i.ScenePath.Length > 0 || i.ModelPath.Length > 0;

    void AddOnce(string name, Action run, Action undo = null) => _steps.Add((name, run, undo));
    void AddTwice(string name, Action run, Action undo = null)
    {
        // Both halves share the same Run, so the [again] line differs from [first] only by what
        // the first call left cached.
        _steps.Add(($"{name} [first]", run, undo ?? Cleanup));
        _steps.Add(($"{name} [again]", run, undo ?? Cleanup));
    }

    void Cleanup()
    {
        if (GodotObject.IsInstanceValid(_spawned)) _spawned.QueueFree();
        _spawned = null;
        FlushVehicles();
    }

    Vector3 Ahead()
    {
        var cam = GetViewport().GetCamera3D();
        // With no camera everything spawns at the world origin instead of 4 units in front of the
        // view.
        return cam != null ? cam.GlobalPosition - cam.GlobalBasis.Z * 4f : Vector3.Zero;
    }

    void Drop(ItemDefinition item)
    {
        DropItemBody(DroppedItem.Create(990001, new ItemStack(item.Id, 1, 1f, -1, FireMode.Single)));
    }

    void DropItemBody(Node3D body)
    {
        WorldRuntime.Current.AddChild(body);
        body.GlobalPosition = Ahead();
        _spawned = body;
    }

    void Build(ItemDefinition item)
    {
        var piece = BuildPiece.Create(990002, item, Vector3.Zero, 0f, item.Durability);
        WorldRuntime.Current.AddChild(piece);
        piece.GlobalPosition = Ahead();
        _spawned = piece;
    }

    void PlaceVehicle(string specId)
    {
        var v = GameSession.Current.Vehicles.ServerPlace(specId, Ahead(), 0f, false);
        // Only the last placed vehicle is remembered; it is removed by the next Cleanup or when
        // this node leaves the tree.
        if (v != null) _pendingRemoval = v.VehicleId;
    }

    void OpenScreen(Func<PlayerInventory, Control> make)
    {
        var bag = GameSession.Current.PlayersRoot.GetChildren().OfType<PlayerController>()
            .FirstOrDefault(p => p.Simulated)?.GetNodeOrNull<PlayerInventory>("Inventory");
        if (bag == null || SessionHud.Instance == null) { GD.PrintErr("FIRST no inventory or HUD to open"); return; }
        var screen = make(bag);
        SessionHud.Instance.AddChild(screen);
        // A screen is not a world node, so it is tracked in _probeBag and freed by FlushVehicles
        // rather than through _spawned.
        _spawned = null;
        _probeBag = screen;
    }

    public override void _ExitTree() => FlushVehicles();

    void FlushVehicles()
    {
        // A value of -1 means no vehicle is pending; removal goes through the server path, as
        // placement did.
        if (_pendingRemoval >= 0) GameSession.Current?.Vehicles.ServerRemove(_pendingRemoval);
        _pendingRemoval = -1;
        if (GodotObject.IsInstanceValid(_probeBag)) _probeBag.QueueFree();
        _probeBag = null;
    }
}
