using Godot;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Debug;
using Zalteno.Core.Debug.Checks;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.App;

/// <summary>
/// The game's entry point.
///
/// It reads the launch options first, runs any check or tool that was asked for, then adds the
/// scene for the mode that was asked for: the client or the server scene. It also keeps the
/// window's geometry in the settings.
/// </summary>
public sealed partial class Bootstrap : Node
{
    private const string ClientScene = "res://Scenes/App/ClientApp.tscn";
    private const string ServerScene = "res://Scenes/App/ServerApp.tscn";
    private const double PollInterval = 0.25;

    private bool _windowSaved;
    private bool _tracking;
    private bool _pendingSave;
    private double _pollTimer;
    private WindowGeometry _lastSeen;

    public override void _Ready()
    {
        // Parsed first because everything below reads it, including Mode and Headless.
        LaunchOptions.Parse();
        CpuBudget.Configure();
        RoadCache.Directory = ProjectSettings.GlobalizePath("user://cache/civil");
        // A debug build also checks the road cache against the generator's sources.
        if (OS.IsDebugBuild())
        {
            RoadCache.UseSources(ProjectSettings.GlobalizePath("res://Core/World/Gen"));
        }

        // Checks and tools that run on their own and quit with their exit code.
        if (SelfTest.TryRun(out int selfTestExit, this))
        {
            GetTree().Quit(selfTestExit);
            return;
        }
        if (MusicRender.TryRun(out int render))
        {
            GetTree().Quit(render);
            return;
        }
        if (SfxDump.TryRun(out int sfxDump))
        {
            GetTree().Quit(sfxDump);
            return;
        }
        if (TerrainChecks.TryRun(out int terrain))
        {
            GetTree().Quit(terrain);
            return;
        }
        if (WeatherChecks.TryRun(out int weather))
        {
            GetTree().Quit(weather);
            return;
        }
        if (OceanChecks.TryRun(out int ocean))
        {
            GetTree().Quit(ocean);
            return;
        }
        if (ConsoleChecks.TryRun(out int console))
        {
            GetTree().Quit(console);
            return;
        }
        if (VitalChecks.TryRun(out int vital))
        {
            GetTree().Quit(vital);
            return;
        }
        if (MenuSceneryBaker.TryRun(out int scenery))
        {
            GetTree().Quit(scenery);
            return;
        }
        // These keep running in the tree and finish on their own.
        if (VehicleSideViews.TryStart(this) || ItemShots.TryStart(this))
        {
            return;
        }
        if (VehicleAudit.TryStart(this))
        {
            return;
        }

        GameSettings.Apply();
        // Key maps and input devices are a client's only.
        if (LaunchOptions.Mode == AppMode.Client)
        {
            InputBindings.LoadAndApply();
            InputDevices.Watch(this);
            MenuPad.Watch(this);
        }
        StartTracking();
        SafeFile.ScanAll();

        if (PerfProbe.Requested())
        {
            AddChild(new PerfProbe { Name = "PerfProbe" });
        }
        if (FirstUseProbe.Requested())
        {
            AddChild(new FirstUseProbe { Name = "FirstUseProbe" });
        }
        if (NetScenario.Requested())
        {
            AddChild(new NetScenario { Name = "NetScenario" });
        }
        if (BotStressProbe.Requested())
        {
            AddChild(new BotStressProbe { Name = "BotStressProbe" });
        }

        GD.Print($"[boot] Zalteno {LaunchOptions.Describe()}");
        GD.Print($"[boot] cpu: {CpuBudget.Describe()}");
        // Set before the scene is instantiated, so the scene sees the result of the sweep.
        SaveEpoch.PlayersWereMoved = SaveEpoch.SweepPlayers();

        // Every mode but Server gets the client scene.
        string scene = LaunchOptions.Mode == AppMode.Server ? ServerScene : ClientScene;
        var packed = ResourceLoader.Load<PackedScene>(scene, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (packed == null)
        {
            GD.PrintErr($"[boot] cannot load {scene}; nothing to run.");
            // Exit code 1 marks a failed boot.
            GetTree().Quit(1);
            return;
        }
        AddChild(packed.Instantiate());
    }

    public override void _Process(double delta)
    {
        // The geometry is saved once it has held still for a poll interval.
        _pollTimer -= delta;
        // The timer counts down in 0.25 s steps. A change seen at one poll is saved at the next
        // poll, 0.25 s later, only if the geometry has not moved again.
        if (_pollTimer > 0)
        {
            return;
        }
        _pollTimer = PollInterval;
        Godot.Window window = GetWindow();
        WindowGeometry now = WindowGeometry.Capture(window, _lastSeen);
        if (now != _lastSeen)
        {
            _lastSeen = now;
            _pendingSave = true;
            return;
        }
        if (_pendingSave)
        {
            _pendingSave = false;
            GameSettings.SaveWindow(window);
        }
    }

    public override void _Notification(int what)
    {
        // The window's own close button.
        if (what == NotificationWMCloseRequest)
        {
            // Saved before Quitting acts, since that may end the tree.
            SaveWindow();
            Quitting.OnCloseRequested(GetTree());
        }
    }

    public override void _ExitTree()
    {
        SaveWindow();
    }

    private void SaveWindow()
    {
        // Runs at most once, because both the close request and leaving the tree call it. It does
        // nothing unless tracking is on.
        if (_windowSaved || !_tracking)
        {
            return;
        }
        _windowSaved = true;
        GameSettings.SaveWindow(GetWindow());
    }

    /// <summary>
    /// Embedded in the editor, the game window has no size of its own to remember, so its
    /// geometry is only tracked when the window can persist it.
    /// </summary>
    private void StartTracking()
    {
        _tracking = WindowGeometry.CanPersist(GetWindow());
        // Without tracking, polling is switched off entirely.
        SetProcess(_tracking);
        if (_tracking)
        {
            // The baseline is compared against the stored layout. A pending save is then written
            // at the first poll with no change.
            _lastSeen = WindowGeometry.Capture(GetWindow(), GameSettings.WindowLayout);
            // Saved once even if nothing changes, so the settings hold this window's layout.
            _pendingSave = true;
            return;
        }
        if (!LaunchOptions.Headless)
        {
            GD.Print("[boot] window geometry is not saved while the game window is embedded in the editor; run it as its own window to keep it.");
        }
    }
}
