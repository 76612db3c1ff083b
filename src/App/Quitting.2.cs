using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// The one way the game ends, including when it runs embedded in the editor.
/// </summary>
/// <remarks>
/// Quitting through <see cref="SceneTree.Quit"/> tears the engine down. Embedded in the editor, that teardown can hang,
/// so there the tree is freed and the process is ended with <see cref="OS.Kill"/>. Outside the editor the engine quits
/// normally. A watchdog ends the process if quitting has not finished in time.
///
/// Reason: godot#106228.
/// </remarks>
public static class Quitting
{
    /// <summary>
    /// Set once by the first embedded quit or close request, so the notification and the deferred
    /// end run only once however many paths ask to end.
    /// </summary>
    private static bool _ending;

    #region Player quit signal
    private static PosixSignalRegistration? _onTerm;
    private static PosixSignalRegistration? _onInt;

    private const int WatchdogSeconds = 20;
    private static bool _watching;

    /// <summary>
    /// Handles SIGTERM and SIGINT itself instead of the default handling, and ends the game through <see cref="Quit"/>
    /// on the main thread. Does nothing on Windows or when already listening.
    /// </summary>
    public static void ListenForStopSignals(SceneTree tree)
    {
        if (_onTerm is not null || OperatingSystem.IsWindows())
            return;

        // Registering both handlers here means a second call sees _onTerm set and returns, so
        // signals are never registered twice.
        _onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnStopSignal);
        _onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnStopSignal);

        void OnStopSignal(PosixSignalContext context)
        {
            // Cancelling stops the runtime's default termination, so the process keeps running
            // until Quit has let nodes save.
            context.Cancel = true;
            var name = context.Signal.ToString();
            // Signal handlers run off the main thread; deferring the call moves Quit onto the main
            // thread, where the scene tree may be touched.
            Callable.From(() =>
            {
                GD.Print($"[app] {name}: saving and shutting down");
                Quit(tree);
            }).CallDeferred();
        }
    }
    #endregion

    /// <summary>
    /// Ends the game with <paramref name="exitCode"/>; the one exit for the application.
    /// </summary>
    /// <remarks>
    /// A watchdog ends the process if the engine has not gone away within <see cref="WatchdogSeconds"/> seconds.
    /// Embedded in the editor, nodes are first sent <see cref="Node.NotificationWMCloseRequest"/> so they save,
    /// and then the tree is freed and the process ended.
    /// </remarks>
    public static void Quit(SceneTree tree, int exitCode = 0)
    {
        // Started before either branch, so a normal tree.Quit that hangs is also ended after
        // WatchdogSeconds.
        StartWatchdog();

        if (!Engine.IsEmbeddedInEditor())
        {
            tree.Quit(exitCode);
            return;
        }

        // Checked after the watchdog start, so a repeated call is harmless: the watchdog guards
        // itself and the embedded end runs once.
        if (_ending)
            return;
        _ending = true;

        // Nodes save on WM_CLOSE_REQUEST before the deferred kill.
        tree.Root.PropagateNotification((int)Window.NotificationWMCloseRequest);

        // Deferred so the notification's handlers finish their saves in this frame before the tree
        // is freed and the process killed.
        Callable.From(() => EndEmbedded(tree)).CallDeferred();
    }

    /// <summary>
    /// Called when the main window's close button was pressed. Starts the watchdog and, embedded in the editor,
    /// ends the process directly, because the engine's own end there hangs under godot#106228.
    /// </summary>
    public static void OnCloseRequested(SceneTree tree)
    {
        StartWatchdog();

        // Unlike Quit, no notification is sent here; the close request itself has already reached
        // the nodes.
        if (!Engine.IsEmbeddedInEditor() || _ending)
            return;
        _ending = true;

        Callable.From(() => EndEmbedded(tree)).CallDeferred();
    }

    /// <summary>
    /// Lets the runtime finalize what is already unreachable before the game ends.
    /// </summary>
    /// <remarks>
    /// Switches the garbage collector to batch latency and runs two collections, each followed by waiting for
    /// pending finalizers.
    /// </remarks>
    public static void QuiesceRuntime()
    {
        GCSettings.LatencyMode = GCLatencyMode.Batch;
        // The second pass collects objects that only became unreachable once the first pass's
        // finalizers ran.
        for (var pass = 0; pass < 2; pass++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    private static void StartWatchdog()
    {
        if (_watching)
            return;
        _watching = true;
        // A background thread does not keep the process alive, so a quit that finishes in time
        // never reaches the kill.
        new Thread(() =>
        {
            Thread.Sleep(WatchdogSeconds * 1000);
            Console.Error.WriteLine($"[app] quit still not finished after {WatchdogSeconds} s; ending the process (engine teardown hang)");
            Process.GetCurrentProcess().Kill();
        })
        { IsBackground = true, Name = "QuitWatchdog" }.Start();
    }

    /// <summary>
    /// Embedded in the editor, Godot's own end of the game hangs (godot#106228). The tree's children are
    /// therefore freed directly and the process is ended with <see cref="OS.Kill"/>.
    /// </summary>
    private static void EndEmbedded(SceneTree tree)
    {
        // Freeing the root's children runs their exit handling before the kill, which skips the
        // engine's own teardown.
        foreach (var child in tree.Root.GetChildren())
            child.Free();

        GD.Print("[app] embedded in the editor: tree freed and saved, ending the process directly (godot#106228)");
        OS.Kill(OS.GetProcessId());
    }
}
