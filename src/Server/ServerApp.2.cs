using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.Server;

/// <summary>
/// The dedicated server's scene script. It places a console next to
/// a GameSession that hosts the world, reports the session's state
/// on that console, and stops the process when the session ends.
/// </summary>
public sealed partial class ServerApp : Node
{
	private const string DefaultWorldName = "Zalteno Dedicated Server";

	private ServerConsole _console;
	private GameSession _session;
	private bool _stopping;

	public override void _Ready()
	{
		_console = new ServerConsole { Name = "Console", OnShutdownRequested = Stop };
		AddChild(_console);

		if (!LaunchOptions.Headless)
			DisplayServer.WindowSetTitle($"server-{LaunchOptions.AppName}");

		StartWorld();
	}

	/// <summary>
	/// Resolves the launch's world. A generated world is continued
	/// from the world library and marked as played. The session is
	/// then hosted with the launch options, falling back to the
	/// library record's seed and preset where it has them.
	/// </summary>
	private void StartWorld()
	{
		WorldDefinition world = WorldCatalog.Resolve(LaunchOptions.World);

		// Only a generated world is continued from the library; otherwise launched stays null and
		// seed and preset come from the launch options.
		WorldRecord launched = world.Generated
			? WorldLibrary.Continue(world.Id, DefaultWorldName, Difficulty.Easy)
			: null;

		if (launched != null)
		{
			WorldLibrary.MarkPlayed(launched);
			_console.Write($"World '{launched.Name}': preset '{launched.PresetId}', seed {launched.Seed}.");
		}
		var request = new SessionRequest
		{
			Role = SessionRole.Host,
			WorldId = world.Id,
			Seed = launched?.Seed ?? LaunchOptions.Seed,
			PresetId = launched?.PresetId ?? LaunchOptions.Preset,
			Port = LaunchOptions.Port,
			MaxPlayers = LaunchOptions.MaxPlayers,
			SessionName = LaunchOptions.SessionName.Length > 0 ? LaunchOptions.SessionName : DefaultWorldName,
			Public = LaunchOptions.Public ?? true,
			Password = LaunchOptions.Password,
			LocalCharacter = null,
		};

		_session = GameSession.Launch(GetTree(), request, out string failure);
		// A failed launch leaves no session, so the process exits with code 1 after printing the
		// reason.
		if (_session == null)
		{
			_console.Write($"FATAL: {failure}");
			GetTree().Quit(1);
			return;
		}

		_session.WorldReady += OnSessionReady;

		// Closed and ChatReceived are subscribed only after a successful launch, so no handler
		// runs against a null session.
		_session.Closed += OnSessionClosed;
		_session.ChatReceived += OnChat;
	}

	private void OnSessionReady()
	{
		_console.Write($"World '{_session.World.Title}' is up on port {NetworkService.Instance.Port}, " +
			$"room for {_session.MaxPlayers} players.");

		var listing = _session.Listing;
		// The listing and password lines are printed only when the session has a listing.
		if (listing != null)
		{
			_console.Write(listing.Public
				? "Listed on the public server browser. Invite code: " + listing.InviteCode
				: "Not listed publicly (--private); LAN browsers can still see it.");
			_console.Write(_session.PasswordRequired
				? "Joining needs the password."
				: "No password set: anyone who finds this server can join (set ZALTENO_PASSWORD or --password).");
		}
	}

	private void OnChat(string from, string text)
	{
		// A sender of "*" marks a system line, printed as "* text" instead of "<name> text".
		_console.Write(from == "*" ? "* " + text : $"<{from}> {text}");
	}

	private void OnSessionClosed(string reason)
	{
		_console.Write(reason.Length > 0 ? $"Session ended: {reason}" : "Session ended.");

		// When the server itself decided to stop, Stop() is already
		// quitting the tree; otherwise the session ending ends the
		// process with a failure exit code.
		if (!_stopping)
			GetTree().Quit(1);
	}

	private void Stop()
	{
		// The flag makes repeated shutdown requests no-ops and, because it is set before Leave,
		// marks the resulting Closed event as requested so OnSessionClosed does not quit with code
		// 1.
		if (_stopping)
			return;
		_stopping = true;
		_console.Write("Stopping…");
		// The session may be null when launch failed, hence the conditional Leave.
		_session?.Leave("The server is shutting down.");
		GetTree().Quit(0);
	}
}
