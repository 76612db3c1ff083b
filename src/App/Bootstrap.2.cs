using Godot;
using Zalteno.Core.Debug;

namespace Zalteno.Core.App;

/// <summary>
/// The startup node. It parses the launch options, runs any requested checks,
/// applies the player settings, keeps track of the window geometry and then
/// loads the client or server scene beneath itself.
/// </summary>
public sealed partial class Bootstrap : Node
{
    private const string ClientScene = "res://Scenes/App/ClientApp.tscn";
    private const string ServerScene = "res://Scenes/App/ServerApp.tscn";

    /// <summary>How often to check the window while one is open. Cheap, but no need for every frame.</summary>
    private const double PollInterval = 0.25;

    private bool _windowSaved;
    private bool _tracking;
    private bool _pendingSave;
    private double _pollTimer;
    private WindowGeometry _lastSeen;

    public override void _Ready()
    {
        // Options must be parsed first, because every check below and the choice of scene read
        // them.
        LaunchOptions.Parse();

        // Each check runs only when asked for, and quits with its own exit code.
        if (SelfTest.TryRun(out var code))
        {
            // Return at once, so neither the settings nor the scene are touched when a check has
            // run.
            GetTree().Quit(code);
            return;
        }

        if (TerrainChecks.TryRun(out code))
        {
            GetTree().Quit(code);
            return;
        }

        if (WeatherChecks.TryRun(out code))
        {
            GetTree().Quit(code);
            return;
        }

        if (OceanChecks.TryRun(out code))
        {
            GetTree().Quit(code);
            return;
        }

        if (ConsoleChecks.TryRun(out code))
        {
            GetTree().Quit(code);
            return;
        }

        if (VitalChecks.TryRun(out code))
        {
            GetTree().Quit(code);
            return;
        }

        // Settings come before tracking starts, so the first captured geometry is the one the
        // settings produced.
        GameSettings.Apply();
        StartTracking();

        if (PerfProbe.Requested())
            AddChild(new PerfProbe { Name = "PerfProbe" });

        GD.Print("[boot] Zalteno " + LaunchOptions.Describe());

        // Any mode other than Server opens the client scene.
        var scene = LaunchOptions.Mode == AppMode.Server ? ServerScene : ClientScene;
        var packed = ResourceLoader.Load<PackedScene>(scene, null, ResourceLoader.CacheMode.Reuse);
        if (packed == null)
        {
            GD.PrintErr($"[boot] cannot load {scene}; nothing to run.");
            // Exit code 1 tells a script the scene was missing, apart from the checks' own codes.
            GetTree().Quit(1);
            return;
        }

        AddChild(packed.Instantiate());
    }

    // ----- window geometry ----------------------------------------------------

    public override void _Process(double delta)
    {
        // The timer starts at zero, so the first frame polls at once and then every PollInterval
        // seconds.
        _pollTimer -= delta;
        if (_pollTimer > 0) return;
        _pollTimer = PollInterval;

        var window = GetWindow();
        // Capture is given the previous value; what it does with it is up to WindowGeometry.
        var now = WindowGeometry.Capture(window, _lastSeen);
        if (now != _lastSeen)
        {
            _lastSeen = now;
            _pendingSave = true;
        }
        else if (_pendingSave)
        {
            // The window has been still for over a quarter of a second: it was
            // moved (or resized) rather than in the middle of being dragged. One
            // write per change, and only of the one file.
            _pendingSave = false;
            // This save does not set _windowSaved, so the save on close or exit still happens
            // afterwards.
            GameSettings.SaveWindow(window);
        }
    }

    // Close requested. SaveWindow guards against writing twice.
    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest)
            SaveWindow();
    }

    // A quit does not always pass NotificationWMCloseRequest through this node,
    // so the handler above is not enough on its own.
    public override void _ExitTree() => SaveWindow();

    private void SaveWindow()
    {
        // _windowSaved makes the close request and the exit tree write at most once between them;
        // nothing is written if tracking never began.
        if (_windowSaved || !_tracking) return;
        _windowSaved = true;
        GameSettings.SaveWindow(GetWindow());
    }

    /// <summary>
    /// Starts following the window's geometry if it can be saved at all; when it
    /// cannot, processing is switched off and, unless headless, a note is printed.
    /// </summary>
    private void StartTracking()
    {
        // When geometry cannot be saved, SetProcess(false) stops _Process polling at all.
        _tracking = WindowGeometry.CanPersist(GetWindow());
        SetProcess(_tracking);

        if (_tracking)
        {
            // Seeded from the stored layout, so a window already at its saved place does not count
            // as a change.
            _lastSeen = WindowGeometry.Capture(GetWindow(), GameSettings.WindowLayout);
            // Write once straight away, so the file reflects what is on screen
            // even if the window never moves.
            _pendingSave = true;
        }
        else if (!LaunchOptions.Headless)
        {
            GD.Print("[boot] window geometry is not saved while the game window is embedded in the editor; " +
                     "run it as its own window to keep it.");
        }
    }

}
