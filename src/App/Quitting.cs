using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// Quit path. Ctrl+C and SIGTERM from a terminal take the same path as the window's close
/// button. When running embedded in the editor the tree is told it is closing, its children
/// are freed and the process ends directly.
/// </summary>
public static class Quitting
{
    private static bool _ending;
    private static PosixSignalRegistration? _onTerm;
    private static PosixSignalRegistration? _onInt;
    private const int WatchdogSeconds = 20;

    /// <summary>
    /// Routes SIGINT and SIGTERM through the quit path the window's close button uses, so
    /// unsaved changes are saved. Not registered on Windows.
    /// </summary>
    public static void ListenForStopSignals(SceneTree tree)
    {
        // Repeat calls register once; the registrations are kept in fields so they stay active.
        if (_onTerm is not null || OperatingSystem.IsWindows())
        {
            return;
        }
        _onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Handle);
        _onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Handle);
        return;

        void Handle(PosixSignalContext context)
        {
            // Cancelling stops the runtime's default termination so the save-and-quit path can
            // run.
            context.Cancel = true;
            string signal = context.Signal.ToString();
            // The handler does not run on the main thread; deferring moves the quit onto it.
            Callable.From(() =>
            {
                GD.Print($"[app] {signal}: saving and shutting down");
                Quit(tree);
            }).CallDeferred();
        }
    }

    /// <param name="exitCode">Process exit code. Callers that detected a failed terminal state
    /// pass nonzero; everyone else stays 0.</param>
    public static void Quit(SceneTree tree, int exitCode = 0)
    {
        // Started before any branch, so even a non-embedded quit that hangs gets ended.
        StartWatchdog();
        if (!Engine.IsEmbeddedInEditor())
        {
            tree.Quit(exitCode);
            return;
        }
        // Shared with OnCloseRequested, so the embedded teardown runs at most once.
        if (_ending)
        {
            return;
        }
        _ending = true;
        // Tell every node the window is closing so it can save and release its resources
        // before the tree is freed.
        tree.Root.PropagateNotification((int)Node.NotificationWMCloseRequest);
        Callable.From(() =>
        {
            EndEmbedded(tree);
        }).CallDeferred();
    }

    /// <summary>
    /// The window's close button. Only acts when embedded in the editor, and only once;
    /// the tree is freed and the process ended on the next idle frame.
    /// </summary>
    public static void OnCloseRequested(SceneTree tree)
    {
        StartWatchdog();
        if (!Engine.IsEmbeddedInEditor() || _ending)
        {
            return;
        }
        _ending = true;
        Callable.From(() =>
        {
            EndEmbedded(tree);
        }).CallDeferred();
    }

    /// <summary>
    /// Drops the shared static resources, then runs a full blocking garbage collection with
    /// pending finalizers before the engine shuts down.
    /// </summary>
    public static void QuiesceRuntime()
    {
        // A failure here is logged so the collections still run, though the caches after the one
        // that threw stay uncleared.
        try
        {
            ReleaseStaticResources();
        }
        catch (System.Exception exception)
        {
            GD.PushWarning($"[app] ReleaseStaticResources encountered an error: {exception.Message}");
        }
        GCSettings.LatencyMode = GCLatencyMode.Batch;
        // Batch mode makes collections blocking; repeated passes collect objects that only became
        // unreachable once finalizers ran.
        for (int i = 0; i < 3; i++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Releases the resources held in static caches.
    /// </summary>
    public static void ReleaseStaticResources()
    {
        // Cursor shapes are Resource objects held live by Input until replaced.
        if (!LaunchOptions.Headless)
        {
            foreach (Input.CursorShape shape in System.Enum.GetValues<Input.CursorShape>())
            {
                // A null image restores the default shape and drops the held resource.
                Input.SetCustomMouseCursor(null, shape);
            }
        }
        Core.Client.Inventory.ItemIcons.Clear();
        Core.Client.Map.MapIcons.Clear();
        Core.Client.Widgets.UiKit.Clear();
        Core.Client.Widgets.GlassBlur.Clear();
        Core.Client.Hud.HoloStyle.Clear();
        AssetPreloader.Clear();
        Core.Vehicles.CraftField.Clear();
        Core.Vehicles.GroundDust.Clear();
        Core.Vehicles.WaterSpray.Clear();
        Core.Vehicles.WaterjetPlume.Clear();
        Core.Vehicles.Vehicle.ClearWreckCache();
        Core.World.Foliage.BushRustle.Clear();
        Core.World.Foliage.BushBend.Clear();
        Core.World.Foliage.SaplingBend.Clear();
        Core.World.Water.FoamTexture.Clear();
        Core.World.Water.WaterSplashFX.Clear();
        Core.World.Foliage.GrassStrawTexture.Reload();
        Core.World.Foliage.TreeImpostorAtlas.Clear();
        Core.World.Foliage.TreeMaterial.Reload();
        Core.World.Foliage.PropMaterial.Reload();
        Core.World.Foliage.BerryBushMesh.Reload();
        Core.World.Terrain.MineField.Clear();
        Core.World.Fx.SnowTracks.Clear();
        Core.Client.Map.PingBeacon.Clear();
    }

    private static bool _watching;

    /// <summary>
    /// Last resort for quits that hang in engine teardown: a background thread kills the
    /// process once WatchdogSeconds have passed.
    /// </summary>
    private static void StartWatchdog()
    {
        // Only the first quit request starts the timer, so the 20 seconds count from then and
        // later requests never extend them.
        if (_watching)
        {
            return;
        }
        _watching = true;
        new Thread(() =>
        {
            Thread.Sleep(WatchdogSeconds * 1000);
            System.Console.Error.WriteLine(
                $"[app] quit still not finished after {WatchdogSeconds} s; ending the process (engine teardown hang)");
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        })
        {
            // A background thread does not keep the process alive once a normal quit finishes.
            IsBackground = true,
            Name = "QuitWatchdog",
        }.Start();
    }

    /// <summary>
    /// Frees every child of the root immediately, then ends the process directly.
    /// </summary>
    private static void EndEmbedded(SceneTree tree)
    {
        foreach (Node child in tree.Root.GetChildren())
        {
            // Freed at once rather than queued, because the process is killed right after and
            // queued frees would never run.
            child.Free();
        }
        GD.Print("[app] embedded in the editor: tree freed and saved, ending the process directly (godot#106228)");
        OS.Kill(OS.GetProcessId());
    }
}
