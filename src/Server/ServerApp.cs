using Godot;
using System;
using System.Linq;

using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.Server;

/// <summary>
/// The logic of the headless dedicated server (headless.tscn). It opens the console, starts
/// listening, loads the world, and then just ticks: no player, window or graphics. Minecraft
/// Java's lesson: the server is the authority, so everything gameplay-related — generation,
/// save, combat, crafting — happens here, and clients only send intentions.
/// </summary>
public sealed partial class ServerApp : Node
{
    /// <summary>Name given to a brand-new world when --world was not specified.</summary>
    private const string DefaultWorldName = "Zalteno Dedicated Server";

    private ServerConsole _console;
    private GameSession _session;
    private bool _stopping;

    /// <summary>
    /// Simulation rate when people are actually in the world. The authoritative
    /// simulation costs little, so this is where a server saves its power - CPU and
    /// GPU alike. The value matches the client's in-game FPS:
    /// on a small world's shared thread the two have to agree, or neither build
    /// reaches its rate.
    /// </summary>
    public const int ActiveFps = 60;

    /// <summary>
    /// Simulation rate when nobody is connected. The world still advances a little
    /// (time and weather keep turning) so daytime does not freeze while nobody is
    /// on the server - just at a quarter of the cost.
    /// </summary>
    public const int IdleFps = 15;

    public override void _Ready()
    {
        _console = new ServerConsole { Name = "Console", OnShutdownRequested = Stop };
        // An uncapped frame rate is pure no-op spin in a headless build with no display
        // server to vsync against. Pinned to IdleFps at startup so the process is as cold
        // as it can be until the first player connects, then _Process pushes it up to
        // ActiveFps and back down each time the room empties (NetworkService's _Process
        // polling is paced by this too; both ends share the one main loop).
        Engine.MaxFps = IdleFps;
        AddChild(_console);

        MaintenanceWatcher.ExitForUpdate += Stop;

        if (!LaunchOptions.Headless)
        {
            // A windowed server has no client title bar to say these apart, so label the window.
            DisplayServer.WindowSetTitle($"server-{LaunchOptions.AppName}");
        }

        // Automatic checks stay on only when the player opted in (prompted as the client's
        // first run; saving it writes the shared user:// directory, so the server and the
        // launcher inherit the choice). The periodic timer itself is the same piece of code
        // the client uses.
        UpdateChecker.StartPeriodicChecker();
        if (UpdateChecker.IsConsentGiven)
        {
            _console.Write("[Update] Automatic update check is enabled. Checking for the latest version...");
            // Subscribed before the check starts so a fast completion is not missed.
            UpdateChecker.CheckCompleted += ReportStartupCheck;
            UpdateChecker.CheckForUpdatesAsync(false);
        }
        else
        {
            _console.Write("[Update] Automatic update checks disabled. Type 'update check' for a one-off check or 'update enable' to turn them on.");
        }

        // StartWorld runs last because it can quit the process on a port or launch failure.
        StartWorld();
    }

    /// <summary>One-shot: tell the operator how the startup auto-check went, only when there
    /// was a problem to tell (an available update is reported when it actually arrives).</summary>
    private void ReportStartupCheck(UpdateCheckResult result)
    {
        // Unsubscribed first so only the startup check reports here; later checks, such as 'update
        // check', do not repeat this message.
        UpdateChecker.CheckCompleted -= ReportStartupCheck;
        if (result.IsUpdateAvailable)
        {
            return;
        }

        _console.Write(result is { Success: false }
            ? $"[Update] Update check failed: {result.ErrorMessage}"
            : AppVersion.IsDev
                ? $"[Update] Latest release is {result.LatestVersion}; this is a dev build, so it is never reported as out of date."
                : $"[Update] Up to date ({AppVersion.Version}).");
    }

    /// <summary>
    /// Match the simulation rate to load, every frame: flat out while
    /// anyone is in the world, a quarter of that when the room is empty. Checked
    /// by looking rather than by signal because the host object is created a few
    /// frames after startup, and polling needs no teardown path for it.
    /// </summary>
    public override void _Process(double delta)
    {
        // _session is null until StartWorld succeeds, and Host stays null for a few frames after
        // launch; both count as zero players, so the rate stays at IdleFps.
        int wanted = (_session?.Host?.Players.Count ?? 0) > 0 ? ActiveFps : IdleFps;
        // Written only on change, so the engine setting is not reassigned every frame.
        if (Engine.MaxFps != wanted)
        {
            Engine.MaxFps = wanted;
        }
    }

    /// <summary>
    /// Load the world for the local machine. Goes through the same WorldLibrary and
    /// SaveGame path as the single-player builds, so the two cannot disagree about
    /// where a world lives, what preset it belongs to, or how saves work.
    /// </summary>
    private void StartWorld()
    {
        WorldDefinition world = WorldCatalog.Resolve(LaunchOptions.World);

        // Only generated worlds live in the library: the finite presets have nothing to
        // remember (their layouts are fixed art), so they get a throwaway launch.
        WorldRecord file = world.Generated
            ? WorldLibrary.Continue(world.Id, DefaultWorldName, Difficulty.Easy)
            : null;
        // file is null for non-generated presets, so the launch options describe the world
        // instead.
        if (file != null)
        {
            WorldLibrary.MarkPlayed(file);
            _console.Write($"World '{file.Name}': preset '{file.PresetId}', seed {file.Seed}.");
        }
        else
        {
            _console.Write($"World '{LaunchOptions.SessionName}': preset '{LaunchOptions.Preset}', seed {LaunchOptions.Seed}.");
        }

        // Values from a saved world win over the command line; with no saved world the seed and
        // preset come from launch options and the cycle starts at 0.
        SessionRequest request = new()
        {
            Role = SessionRole.Host,
            WorldId = world.Id,
            Seed = file?.Seed ?? LaunchOptions.Seed,
            PresetId = file?.PresetId ?? LaunchOptions.Preset,
            Cycle = file?.Cycle ?? 0,
            Port = LaunchOptions.Port,
            MaxPlayers = LaunchOptions.MaxPlayers,
            SessionName = LaunchOptions.SessionName.Length > 0 ? LaunchOptions.SessionName : DefaultWorldName,
            Features = SessionRules.StartFeatures(LaunchOptions.Features, file?.Features),
            Public = LaunchOptions.Public ?? true,
            Password = LaunchOptions.Password,

            // The server is a machine: its player's save is stored under a machine
            // identity, never the server operator's.
            LocalCharacter = null,
        };

        // Go somewhere that can actually be listened on BEFORE starting anything: the host
        // binds a small run of ports above the request, so one that is going to fail must
        // fail here, loudly - not as a headless machine that looks running and connects
        // nobody.
        int requestedPort = request.Port;
        // A negative result means no port in the run was free. For a request of 7777 the message
        // names 7777-7782.
        int port = PortCheck.PickHostPort(requestedPort, PortCheck.IsFreeLocally);
        if (port < 0)
        {
            _console.Write($"FATAL: UDP ports {requestedPort}-{requestedPort + 5} are all in use. Is another server already running? Pick one with -port.");
            // Return right after Quit so no session is launched on a port that cannot be bound.
            GetTree().Quit(1);
            return;
        }
        if (port != requestedPort)
        {
            _console.Write($"UDP port {requestedPort} is in use; listening on {port} instead.");
            // The launch binds whatever request.Port holds, so the picked port must be written
            // back before GameSession.Launch.
            request.Port = port;
        }

        _session = GameSession.Launch(GetTree(), request, out string error);
        if (_session == null)
        {
            _console.Write($"FATAL: {error}");
            GetTree().Quit(1);
            return;
        }

        _console.Write($"Loading world '{_session.SessionName}' ({request.PresetId})...");
        // Handlers are attached only once Launch has returned a session; progress, readiness,
        // close and chat all arrive through these events.
        _session.ConnectionProgress += OnConnectionProgress;
        _session.WorldReady += OnSessionReady;
        _session.Closed += OnSessionClosed;
        _session.ChatReceived += OnChat;
    }

    private void OnConnectionProgress(string progress)
    {
        _console.Write($"[World] {progress}");
    }

    private void OnSessionReady()
    {
        // Reports the port the network service actually holds, which can differ from the one asked
        // for on the command line.
        _console.Write($"World '{_session.SessionName}' ({_session.WorldPresetId}) is up on port {NetworkService.Instance.Port}, " +
            $"room for {_session.MaxPlayers} players.");

        ServerListing listing = _session.Listing;
        if (listing != null)
        {
            // The invite code is the share string: host IP and port in one short value. Only a
            // public server gets one (a private one has no IP at hand to encode).
            _console.Write(listing.Public
                ? $"Listed on the public server browser. Invite code: {listing.InviteCode}"
                : "Not listed publicly (--private); LAN browsers can still see it.");
            // Say out loud that joining is open, because "no -password given" is easy
            // to forget and sits visibly insecure until you notice.
            _console.Write(_session.PasswordRequired
                ? "Joining needs the password."
                : "No password set: anyone who finds this server can join (set ZALTENO_PASSWORD or --password).");
        }
    }

    private void OnChat(string from, string text)
    {
        // A sender of "*" marks a server notice, printed without the <name> brackets.
        _console.Write(from == "*" ? $"* {text}" : $"<{from}> {text}");
    }

    private void OnSessionClosed(string reason)
    {
        // Detaching the handlers stops a closed session from calling back into this node.
        if (_session != null)
        {
            _session.ConnectionProgress -= OnConnectionProgress;
            _session.WorldReady -= OnSessionReady;
            _session.Closed -= OnSessionClosed;
            _session.ChatReceived -= OnChat;
        }

        _console.Write(reason.Length > 0 ? $"Session ended: {reason}" : "Session ended.");

        // The host is gone; nothing left to serve. Exit non-zero so a supervisor (screen
        // loop, systemd, the operator's re-run) knows to bring it back up.
        if (!_stopping)
        {
            GetTree().Quit(1);
        }
    }

    public override void _ExitTree()
    {
        // ExitForUpdate is static and outlives this node; without this it would keep calling Stop
        // on a freed node.
        MaintenanceWatcher.ExitForUpdate -= Stop;
    }

    /// <summary>
    /// Bring the server down: a farewell to everyone still on it (so they get the real
    /// reason instead of a timeout), then out. Shared by Ctrl-C and the `stop` command.
    /// </summary>
    private void Stop()
    {
        // Stop can arrive from the console's shutdown request and from
        // MaintenanceWatcher.ExitForUpdate, possibly both, so a second call returns here and the
        // farewell and Quit run only once.
        if (_stopping)
        {
            return;
        }

        // Set before Leave: if leaving ends in Closed, OnSessionClosed sees _stopping and does not
        // turn this exit 0 into exit 1.
        _stopping = true;
        _console.Write("Stopping…");
        // _session is null when the launch failed, so there may be nobody to say farewell to.
        _session?.Leave("The server is shutting down.");
        // Exit code 0 marks a deliberate stop, unlike the 1 used when the session ends or fails on
        // its own.
        GetTree().Quit(0);
    }
}
