using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Debug;

/// <summary>The <b>first-use</b> probe, enabled with <c>--perffirst</c>.
///
///   Once the player is released, the preloader has finished and the world has
/// had a few seconds to settle, it runs a list of declared steps one at a time:
/// shot sounds, weapon and world FX, item drops, build pieces, vehicles,
/// building textures, inventory screens and item icons.
///
///   Each step is timed by itself, then the probe watches the frames that follow
/// and logs the call time and the worst frame next to the median of the idle
/// frames before it.  Most steps run twice, <c>[first]</c> and <c>[again]</c>,
/// so the cold cost sits beside the warm one.
///
///   A step that throws is logged as <c>FIRST … failed: …</c> and the walk goes
/// on.  <c>--perffirst-only=NAME</c> keeps only the steps whose name contains
/// NAME.  The game quits when the last step is done.</summary>
public sealed partial class FirstUseProbe : Node
{
    /// <summary>
    /// Fourteen frames are watched after each call, so a hitch a few frames late still lands in the
    /// window.
    /// </summary>
    private const int WatchFrames = 14;     // a hitch is a frame, so 4 windows miss most
    private const int SettleFrames = 90;    // one second between steps

    /// <summary>
    /// Undo runs after the watch window closes. A null Undo means the step leaves nothing behind to
    /// remove.
    /// </summary>
    private readonly List<(string Name, Action Run, Action? Undo)> _steps = new();
    /// <summary>
    /// Starts at -1 so the first increment, when _frames reaches 0, selects step 0.
    /// </summary>
    private int _step = -1;
    /// <summary>
    /// Negative while idling toward the next step, 0 on the frame that runs it, and 1 through
    /// WatchFrames while watching.
    /// </summary>
    private int _frames;
    private double _callMs;
    private double _worst;
    private ulong _last;
    private double _settled;                // the world must have time to settle first
    private bool _built;                    // waiting for the boot to release
    private readonly List<double> _before = new();

    private bool _preloadWasFinished;
    private Node3D? _spawned;
    private long _pendingRemoval = -1;
    private Control? _probeBag;

    public static bool Requested()
        => OS.GetCmdlineUserArgs().Contains("--perffirst");

    /// <summary>
    /// Always, so the probe keeps counting while the scene tree is paused.
    /// </summary>
    public override void _Ready()
        => ProcessMode = ProcessModeEnum.Always;

    public override void _Process(double delta)
    {
        var now = Time.GetTicksUsec();
        // Ticks are microseconds, so 16667 µs gives 16.7 ms. The very first frame has no previous
        // tick and reads 0.
        double frameMs = _last == 0 ? 0 : (now - _last) / 1000.0;
        _last = now;

        if (!_built)
        {
            // Only once the boot has released: dropping or building inside
            // the boot's own placeholder simulation would fail, and this
            // probe measures what a PLAYER pays.
            var world = WorldRuntime.Current;
            if (world == null || !world.IsPlayerReleased || !AssetPreloader.Finished
                || GameSession.Current == null || Viewport() == null)
                return;
            // Let the spawn and the world's first frames pass before
            // measuring what first use costs.
            if ((_settled += delta) < 4.0) return;
            _built = true;
            // Reported as "on" only when the preloader holds something. Finished is already
            // required above.
            _preloadWasFinished = AssetPreloader.HeldCount > 0;
            GD.Print($"FIRST start: preloader {(_preloadWasFinished ? $"on, {AssetPreloader.HeldCount} held" : "off")}");
            BuildSteps();
            // Idle counts up from -90 to 0 before the first step, as between all later steps.
            _frames = -SettleFrames;
            return;
        }

        // Every branch returns, so this runs at most once per frame. Once _step reaches the end,
        // later frames before the quit do nothing.
        while (_step < _steps.Count)
        {
            if (_frames < 0)   // idle: the ORDINARY frame the step is compared with
            {
                // Only the last 30 idle frames feed the median. The earlier 60 absorb the previous
                // step's undo and frees.
                if (_frames >= -30) _before.Add(frameMs);
                _frames++;
                return;
            }

            if (_frames == 0)
            {
                _step++;
                // With every step filtered out, this is reached on the first step frame and the
                // game quits at once.
                if (_step >= _steps.Count) { GD.Print("FIRST done"); GetTree().Quit(); return; }

                var t = Time.GetTicksUsec();
                // The call runs inside this frame's _Process, so its time also shows up in the
                // next frame's measured length.
                try { _steps[_step].Run(); }
                catch (Exception ex) { GD.PrintErr($"FIRST {_steps[_step].Name} failed: {ex.Message}"); }
                // A step that threw is still timed, watched and logged with the others.
                _callMs = (Time.GetTicksUsec() - t) / 1000.0;
                _worst = 0;
                _frames = 1;
                return;
            }

            _worst = Math.Max(_worst, frameMs);
            // _frames starts at 1 and the window closes when it passes 14, so exactly 14 frames
            // feed _worst.
            if (++_frames > WatchFrames)
            {
                // Logged next to the idle median it ran across, so the log
                // itself names the ordinary frame.
                double before = _before.Count == 0
                    ? 0
                    : _before.OrderBy(v => v).ElementAt(_before.Count / 2);
                var (stepName, _, undo) = _steps[_step];
                GD.Print($"FIRST {stepName,-34} call {_callMs,7:F1} ms | worst frame {_worst,7:F1} ms (idle median {before:F1})");
                // Undo runs before the idle countdown, so its cost falls in the frames the median
                // skips.
                undo?.Invoke();
                _before.Clear();
                _frames = -SettleFrames;
            }
            return;
        }
    }

    private Viewport? Viewport() => GetViewport();

    private void BuildSteps()
    {
        var items = ItemDatabase.All.ToList();

        // ---- weapon FIRE, broken down, because "fire" is not one step :::

        var shots = new[]
        {
            SfxCue.Gunshot, SfxCue.RifleShot, SfxCue.ShotgunShot,
            SfxCue.HuntingRifleShot, SfxCue.RevolverShot,
            SfxCue.BulletStone, SfxCue.BulletDirt, SfxCue.BulletWood,
            SfxCue.BulletMetal, SfxCue.HitFlesh, SfxCue.Ricochet,
        };
        // Declared twice: the [first] run pays the cold cost, the [again]
        // run shows the warm one.
        foreach (var cue in shots)
            AddTwice($"shot sound {cue}", () => Sfx.Play(cue, Ahead(), 0f));

        AddTwice("shot muzzle flash", () =>
        {
            var m = new Node3D { Name = "ProbeMuzzle" };
            // The node is added to the tree before its global position is set, because a global
            // position needs the tree.
            WorldRuntime.Current!.AddChild(m);
            m.GlobalPosition = Ahead();
            GunFx.MuzzleFlash(m, 1.0f);
            _spawned = m;
        });

        AddTwice("shot muzzle smoke", () => GunFx.MuzzleSmoke(Ahead(), Vector3.Forward));

        AddTwice("shot casing", () =>
        {
            var gun = new Node3D { Name = "ProbeGun" };
            WorldRuntime.Current!.AddChild(gun);
            gun.GlobalPosition = Ahead();
            // Falls back to "ammo_9mm" when no category name contains "Ammo".
            var ammo = items.FirstOrDefault(i => i.Category.ToString().Contains("Ammo", StringComparison.OrdinalIgnoreCase))?.Id ?? "ammo_9mm";
            CasingFx.Eject(gun, Vector3.Zero, ammo, SfxCue.BrassHard);
            _spawned = gun;
        });

        foreach (GunFx.Impact kind in new[]
        {
            GunFx.Impact.Stone, GunFx.Impact.Ground, GunFx.Impact.Wood, GunFx.Impact.Metal,
            GunFx.Impact.Flesh, GunFx.Impact.Snow, GunFx.Impact.Water, GunFx.Impact.Foliage,
        })
            AddTwice($"shot impact fx {kind}", () => GunFx.ImpactBurst(WorldRuntime.Current!, Ahead(), Vector3.Up, kind));

        AddTwice("shot damage number", () =>
            DamageNumbersView.Spawn(Ahead(), 23f, true));

        // ---- dropping: the first item of each category, seven at most ::::

        var byCategory = items
            .Where(HasModel)
            .GroupBy(i => i.Category)
            .Select(g => g.First())
            .Take(7)
            .ToList();

        // ---- building

        var build = new List<ItemDefinition>();
        build.AddRange(items.Where(i => i.IsBuildable && HasModel(i)).Take(4));
        // And one whose model will certainly not be loadable, so its fallback path is measured as itself.
        var missing = items.FirstOrDefault(i => i.IsBuildable && !HasModel(i));
        // Only added when such an item exists, so the build list holds at most five items.
        if (missing != null) build.Add(missing);

        foreach (var item in byCategory)
            AddTwice($"drop {item.Id}", () => Drop(item));
        foreach (var item in build)
            AddTwice($"build {item.Id}", () => Build(item));

        // ---- VEHICLES :::::::::::::::::::::::::::::::::::::::::::::::::::::

        var sampled = VehicleSpec.All.Values
            .Take(3)
            .ToList();
        foreach (var spec in sampled)
            AddTwice($"vehicle {spec.Id}", () => PlaceVehicle(spec.Id));

        // ---- FX the weapon does not own: the first of each is its own cost

        AddTwice("fx sparks", () => ImpactFX.Sparks(Ahead(), Vector3.Up, 12, 6f));
        AddTwice("fx dust", () => ImpactFX.Dust(Ahead(), Vector3.Up, new Color(0.6f, 0.55f, 0.45f), 1f));
        AddTwice("fx fireball", () => ImpactFX.Fireball(Ahead(), 1f));
        AddTwice("fx hot core", () => ImpactFX.HotCore(Ahead(), 0.6f));
        AddTwice("fx flash", () => ImpactFX.Flash(Ahead(), Colors.Orange, 4f, 8f, 0.2f));
        AddTwice("fx shockwave", () => ImpactFX.Shockwave(Ahead(), 6f, 0.6f, 1f));
        AddTwice("fx explosion", () => ImpactFX.Explosion(Ahead(), 1f));

        // ---- rigid debris: the first piece of a break effect a player ever pays.

        AddTwice("fx debris wood", () =>
            DebrisFX.Spawn(DebrisFX.Material.Wood, Ahead(), Vector3.Up, 1f, 1f, default, 1f));
        AddTwice("fx debris stone", () =>
            DebrisFX.Spawn(DebrisFX.Material.Stone, Ahead(), Vector3.Up, 1f, 1f, default, 1f));

        // ---- TEXTURES: albedo + normal per material

        foreach (var texture in new[] { "boards", "stone", "shingles", "concrete" })
            AddOnce($"texture {texture} (cached={Cached(texture)})",
                () =>
                {
                    // Reuse keeps the loaded textures in the cache, which is why these are
                    // declared once.
                    ResourceLoader.Load<Texture2D>(
                        $"res://Assets/Building/Textures/{texture}_albedo.png", null, ResourceLoader.CacheMode.Reuse);
                    ResourceLoader.Load<Texture2D>(
                        $"res://Assets/Building/Textures/{texture}_normal.png", null, ResourceLoader.CacheMode.Reuse);
                });

        // ---- UI: what a player feels of it is the DIALOG opening

        AddTwice("crafting screen open", () => OpenScreen(bag => new CraftingScreen { Name = "ProbeCrafting", Inventory = bag, OnClose = static () => { } }));
        AddTwice("inventory screen open", () => OpenScreen(bag => new InventoryScreen { Name = "ProbeBag", Inventory = bag, OnClose = static () => { } }));

        // ---- item icons: a def without an authored icon is drawn on first ask

        int loose = items.Count(i => i.IconPath.Length == 0
                                     || !ResourceLoader.Exists(i.IconPath));
        GD.Print($"FIRST {items.Count} items, {loose} have no authored icon and are drawn on first ask");
        // Uses the same test as the count above.
        var loose_one = items.First(i => i.IconPath.Length == 0
                                         || !ResourceLoader.Exists(i.IconPath));
        AddTwice($"item icon, one ({loose_one.Id})",
            () => ItemIcons.For(loose_one));
        AddTwice("item icons, all", () =>
        {
            foreach (var item in items)
                ItemIcons.For(item);
        });

        // Keep only the steps whose name matches `--perffirst-only=`.
        var only = OS.GetCmdlineUserArgs()
            .FirstOrDefault(a => a.StartsWith("--perffirst-only="));
        if (only != null)
        {
            var name = only["--perffirst-only=".Length..];
            // The match is a case-insensitive substring that includes the [first] or [again]
            // suffix. For example, "--perffirst-only=vehicle" keeps all six vehicle steps, and
            // "[again]" keeps only the warm runs.
            _steps.RemoveAll(s => !s.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static bool Cached(string texture)
        => ResourceLoader.HasCached($"res://Assets/Building/Textures/{texture}_albedo.png");

    internal static bool HasModel(ItemDefinition i) => i.ScenePath.Length > 0 || i.ModelPath.Length > 0;

    // ---- bookkeeping ---------------------------------------------------------

    /// <summary>A step that must be declared ONCE: it measures a shared state,
    /// and measuring it twice measures the state the first one left behind.</summary>
    private void AddOnce(string name, Action run, Action? undo = null)
        => _steps.Add((name, run, undo));

    /// <summary>A step declared as a pair, [first] and [again], each cleaned up
    /// after it: the cold cost next to the warm one.</summary>
    private void AddTwice(string name, Action run, Action? undo = null)
    {
        // Both entries share one action, and [again] runs only after [first]'s cleanup.
        _steps.Add(($"{name} [first]", run, undo ?? Cleanup));
        _steps.Add(($"{name} [again]", run, undo ?? Cleanup));
    }

    private void Cleanup()
    {
        // IsInstanceValid is false for null and for freed objects, so a node already gone is
        // skipped.
        if (GodotObject.IsInstanceValid(_spawned)) _spawned!.QueueFree();
        _spawned = null;
        // Also closes any screen a step opened and removes the placed vehicle.
        FlushVehicles();
    }

    private Vector3 Ahead()
    {
        var cam = GetViewport().GetCamera3D();
        // Godot cameras look along -Z, so this is four units in front of the camera. With no
        // camera it is the world origin.
        return cam != null ? cam.GlobalPosition - cam.GlobalBasis.Z * 4f : Vector3.Zero;
    }

    // ---- the actions ----------------------------------------------------------

    private void Drop(ItemDefinition item)
    {
        DropItemBody(DroppedItem.Create(990001, new ItemStack(item.Id, 1, 1.0f, -1, FireMode.Single)));
    }

    private void DropItemBody(Node3D body)
    {
        WorldRuntime.Current!.AddChild(body);
        body.GlobalPosition = Ahead();
        _spawned = body;
    }

    private void Build(ItemDefinition item)
    {
        var piece = BuildPiece.Create(990002, item, Vector3.Zero, 0f, item.Durability);
        WorldRuntime.Current!.AddChild(piece);
        piece.GlobalPosition = Ahead();
        _spawned = piece;
    }

    private void PlaceVehicle(string specId)
    {
        // Only a placed vehicle is remembered. One id at a time, cleared by the step's cleanup.
        var vehicle = GameSession.Current!.Vehicles.ServerPlace(specId, Ahead(), 0f);
        if (vehicle != null)
            _pendingRemoval = vehicle.VehicleId;
    }

    private void OpenScreen(Func<PlayerInventory, Control> make)
    {
        // The LOCAL seat's bag: `Simulated` names the player this machine plays.
        var player = GameSession.Current!.PlayersRoot.GetChildren()
            .OfType<PlayerController>()
            .FirstOrDefault(p => p.Simulated);
        var inv = player?.GetNodeOrNull<PlayerInventory>("Inventory");
        // The step still completes and is logged, with no screen opened.
        if (inv == null || SessionHud.Instance == null) { GD.PrintErr("FIRST no inventory or HUD to open"); return; }
        var screen = make(inv);
        SessionHud.Instance.AddChild(screen);
        // The screen is tracked in _probeBag, which FlushVehicles frees.
        _spawned = null;
        _probeBag = screen;
    }

    /// <summary>
    /// Removes a vehicle or screen still present when the probe leaves the tree, including at quit.
    /// </summary>
    public override void _ExitTree() => FlushVehicles();

    private void FlushVehicles()
    {
        if (_pendingRemoval >= 0)
        {
            // The session may already be gone at exit.
            GameSession.Current?.Vehicles.ServerRemove(_pendingRemoval);
            _pendingRemoval = -1;
        }
        if (GodotObject.IsInstanceValid(_probeBag))
            _probeBag!.QueueFree();
        _probeBag = null;
    }
}
