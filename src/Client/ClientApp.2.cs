/*
 * Takes the client from launch to play and back. On ready it adds a UI canvas layer. Outside
 * headless mode it also adds a menu backdrop and custom cursors. It then either starts a session
 * straight from the launch options or shows a menu screen. Menu screens pass SessionRequests to
 * StartSession, which launches a GameSession and subscribes to its WorldReady and Closed events.
 * After WorldReady, _Process polls every frame until the local body exists and the runtime has
 * released the player; then it swaps the loading screen for the HUD, and later covers respawns
 * with a status screen. _screen tracks the current screen, and closing a session unhooks the
 * events, frees the HUD and returns to a menu or error screen.
 */
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client;

/// <summary>
/// Client root. Owns the menu, then creates a GameSession (host + client) for
/// the chosen world and waits until it's ready before dropping into the 3D
/// world and HUD.
///
/// The launch options can skip the menu (connect, continue, autostart) or
/// open a named screen: characters, settings, worlds, host, join.
/// </summary>
public sealed partial class ClientApp : Node
{
	private CanvasLayer _layer;
	private MenuBackdrop _backdrop;
	private Control _screen;
	private SessionHud _hud;
	private GameSession _session;
	/// <summary>
	/// Set by OnSessionReady and cleared by FinishLoading or OnSessionClosed; while it is true,
	/// UpdateRespawnLoading does nothing so the first load and a respawn never overlap.
	/// </summary>
	private bool _waitingForWorld;
	/// <summary>
	/// True while the respawn status screen is up and the HUD is hidden; _respawnShownAtMs holds
	/// the tick it was raised at.
	/// </summary>
	private bool _respawnLoading;
	private ulong _respawnShownAtMs;
	/// <summary>
	/// The respawn screen stays at least 800 ms even if the player is released at once. After 10 s
	/// it lifts even if trees, grass or props have not settled.
	/// </summary>
	private const ulong RespawnScreenMinMs = 800;
	private const ulong RespawnScreenMaxMs = 10_000;

	/// <summary>
	/// Animation state for one cursor shape; _Process advances it, LoadCursors creates it.
	/// </summary>
	private sealed class CursorAnimData
	{
		public Input.CursorShape Shape;
		public Image[] Frames;
		public Vector2 Hotspot;
		public float Fps;
		public float Timer;
		public int CurrentFrame;
	}

	private readonly System.Collections.Generic.List<CursorAnimData> _animatedCursors = new();

	public bool IsRespawnLoading => _respawnLoading;

	public override void _Ready()
	{
		// In headless mode _backdrop stays null, so every later _backdrop?. call is a no-op and no
		// cursor or window work happens.
		if (!LaunchOptions.Headless)
		{
			DisplayServer.WindowSetTitle("client-" + LaunchOptions.AppName);
			LoadCursors();
			_backdrop = new MenuBackdrop { Name = "MenuBackdrop" };
			AddChild(_backdrop);
			// Direct-launch paths skip the menu, so the backdrop is hidden at once (duration 0).
			if (
				LaunchOptions.ConnectAddress.Length > 0
				|| LaunchOptions.ContinueOnly
				|| LaunchOptions.AutoStart
			)
				_backdrop.HideBackdrop(0f);
		}

		// Layer 10 draws above the default canvas layer 0 and therefore over the 3D world.
		_layer = new CanvasLayer { Name = "Ui", Layer = 10 };
		AddChild(_layer);

		// Precedence is connect address, then continue, then autostart, then a named screen; only
		// the first matching option is acted on.
		if (LaunchOptions.ConnectAddress.Length > 0)
		{
			StartSession(
				new SessionRequest
				{
					Role = SessionRole.Join,
					Address = LaunchOptions.ConnectAddress,
					Port = LaunchOptions.Port,
					Password = LaunchOptions.Password,
					LocalCharacter = LaunchCharacter(),
				}
			);
		}
		else if (LaunchOptions.ContinueOnly)
		{
			TryContinueLast();
		}
		else if (LaunchOptions.AutoStart)
		{
			StartSession(AutoStartRequest());
		}
		else
		{
			ShowNamedScreen(LaunchOptions.Screen);
		}
	}

	public override void _Process(double delta)
	{
		// Cursor animation pauses while the mouse is hidden or captured, and timers keep their
		// value until it shows again.
		bool mouseActive = Input.MouseMode is not (
			Input.MouseModeEnum.Hidden or Input.MouseModeEnum.Captured
		);
		foreach (var anim in _animatedCursors)
		{
			if (mouseActive && anim.Frames != null && anim.Frames.Length > 0)
			{
				anim.Timer += (float)delta;
				// At the default 8 fps a frame lasts 0.125 s. Subtracting rather than zeroing
				// carries the remainder over, but at most one frame advances per call. An Fps of 0
				// gives an infinite frame time, so the cursor stays on frame 0.
				float frameTime = 1.0f / anim.Fps;
				if (anim.Timer >= frameTime)
				{
					anim.Timer -= frameTime;
					// Wraps around: with 4 frames, frame 3 is followed by frame 0.
					anim.CurrentFrame = (anim.CurrentFrame + 1) % anim.Frames.Length;
					Input.SetCustomMouseCursor(
						anim.Frames[anim.CurrentFrame],
						anim.Shape,
						anim.Hotspot
					);
				}
			}
		}

		if (_waitingForWorld && _session != null)
		{
			bool bodyReady = _session.LocalClient?.Body != null;
			// A session without a runtime counts as released, so only the local body is awaited.
			bool releaseDone =
				_session.Runtime == null || _session.Runtime.IsPlayerReleased;
			if (bodyReady && releaseDone)
			{
				_waitingForWorld = false;
				FinishLoading();
			}
		}

		// Runs every processed frame, after the initial-load check.
		UpdateRespawnLoading();
	}

	private void LoadCursors()
	{
		const string path = "res://Data/Cursors.json";
		// Without the file the engine cursors stay, and processing is left as it was.
		if (!FileAccess.FileExists(path))
			return;

		using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
		var json = new Json();
		if (json.Parse(file.GetAsText()) != Error.Ok)
		{
			// The list is still empty here, so processing is turned off.
			SetProcess(_animatedCursors.Count > 0);
			return;
		}

		Godot.Collections.Array arr = json.Data.AsGodotArray();
		foreach (Variant item in arr)
		{
			Godot.Collections.Dictionary dict = item.AsGodotDictionary();
			string shapeName = dict["shape"].AsString();
			float hx = dict["hotspot_x"].AsSingle();
			float hy = dict["hotspot_y"].AsSingle();
			var hotspot = new Vector2(hx, hy);

			// The JSON shape string must parse as an Input.CursorShape name; entries that do not
			// parse are skipped entirely.
			if (System.Enum.TryParse<Input.CursorShape>(shapeName, out var shape))
			{
				// An entry with frames is animated and any texture key in it is ignored.
				if (dict.ContainsKey("frames"))
				{
					Godot.Collections.Array frames = dict["frames"].AsGodotArray();
					var images = new Image[frames.Count];
					for (int i = 0; i < frames.Count; i++)
						images[i] = GD.Load<Texture2D>(frames[i].AsString())?.GetImage();

					float fps = dict.ContainsKey("fps") ? dict["fps"].AsSingle() : 8.0f;
					_animatedCursors.Add(
						new CursorAnimData
						{
							Shape = shape,
							Frames = images,
							Hotspot = hotspot,
							Fps = fps,
							Timer = 0f,
							CurrentFrame = 0,
						}
					);
					// The first frame is applied now so the cursor is custom before the first
					// frame tick.
					if (images.Length > 0 && images[0] != null)
						Input.SetCustomMouseCursor(images[0], shape, hotspot);
				}
				else if (dict.ContainsKey("texture"))
				{
					string texPath = dict["texture"].AsString();
					var texture = GD.Load<Texture2D>(texPath);
					if (texture != null)
						Input.SetCustomMouseCursor(texture, shape, hotspot);
				}
			}
		}

		// Processing is off when nothing animates. OnSessionReady turns it back on because the
		// world-ready polling also lives in _Process.
		SetProcess(_animatedCursors.Count > 0);
	}

	private void ShowNamedScreen(string name)
	{
		_backdrop?.ShowBackdrop(0.35f);

		// worlds, host and join need a selected character. Without one their guards fail and the
		// default main menu is shown.
		bool hasProfile = CharacterStore.Selected != null;
		switch (name)
		{
			case "characters":
				_backdrop?.SetCameraView(MenuCameraView.Survivors, 1f);
				_backdrop?.SetDim(0.35f, 0.25f);
				Show(new CharacterScreen { OnBack = ShowMainMenu });
				break;
			case "settings":
				_backdrop?.SetCameraView(MenuCameraView.Settings, 1f);
				_backdrop?.SetDim(0.4f, 0.25f);
				Show(new SettingsScreen { OnClose = ShowMainMenu });
				break;
			case "worlds" when hasProfile:
				ShowWorlds();
				break;
			case "host" when hasProfile:
				ShowCreateWorld();
				break;
			case "join" when hasProfile:
				ShowJoinSetup();
				break;
			default:
				ShowMainMenu();
				break;
		}
	}

	/// <summary>
	/// The character for this session. First run auto-creates one from the
	/// player name so direct/continue sessions never wait on the character
	/// menu; otherwise the selected profile is used, renamed if a launch
	/// player name was given.
	/// </summary>
	private static CharacterProfile LaunchCharacter()
	{
		// A launch player name takes priority over the saved settings name.
		string name = LaunchOptions.PlayerName.Length > 0
			? LaunchOptions.PlayerName
			: GameSettings.PlayerName;
		CharacterProfile selected = CharacterStore.Selected;
		if (selected == null)
		{
			// The new profile is also selected, so later calls reuse it instead of creating
			// another.
			CharacterProfile created = CharacterStore.Create(name, BodyType.Male, null);
			CharacterStore.Select(created);
			return created;
		}

		// With a launch name, a renamed copy is returned; the stored profile keeps its name
		// because the copy is never selected.
		return LaunchOptions.PlayerName.Length == 0
			? selected
			: new CharacterProfile
			{
				Id = selected.Id,
				CreatedUnix = selected.CreatedUnix,
				Name = CharacterProfile.SanitiseName(name),
				Body = selected.Body,
				Look = selected.Look,
			};
	}

	/// <summary>
	/// Host request for the autostart path: a built-in world runs under its
	/// fixed title with the launch seed, preset and difficulty, a generated
	/// one resumes its saved record.
	/// </summary>
	private static SessionRequest AutoStartRequest()
	{
		CharacterProfile character = LaunchCharacter();
		WorldDefinition world = WorldCatalog.Resolve(LaunchOptions.World);
		// Built-in worlds take seed, preset and difficulty from the launch options; generated
		// worlds take them from their saved record.
		if (!world.Generated)
		{
			var builtIn = new SessionRequest
			{
				Role = SessionRole.Host,
				WorldId = world.Id,
				Seed = LaunchOptions.Seed,
				PresetId = LaunchOptions.Preset,
				Difficulty = LaunchOptions.Difficulty,
				Port = LaunchOptions.Port,
				MaxPlayers = LaunchOptions.MaxPlayers,
				Public = LaunchOptions.Public
					?? GameSettings.HostPublicly,
				Password = LaunchOptions.Password.Length > 0
					? LaunchOptions.Password
					: GameSettings.HostPassword,
				SessionName = LaunchOptions.SessionName.Length > 0
					? LaunchOptions.SessionName
					: world.Title,
				LocalCharacter = character,
			};
			return builtIn;
		}

		// The name and launch difficulty are passed as values for the record. The request below
		// uses the returned record's seed, preset, difficulty and name.
		WorldRecord record = WorldLibrary.Continue(
			world.Id,
			$"{character.Name}'s world",
			LaunchOptions.Difficulty
		);
		GD.Print(
			$"[boot] autostart world '{record.Name}' " +
			$"(preset '{record.PresetId}', seed {record.Seed}, " +
			$"{DifficultyRules.Name(record.Difficulty)})"
		);
		var request = new SessionRequest
		{
			Role = SessionRole.Host,
			WorldId = world.Id,
			Seed = record.Seed,
			PresetId = record.PresetId,
			Difficulty = record.Difficulty,
			Port = LaunchOptions.Port,
			MaxPlayers = LaunchOptions.MaxPlayers,
			Public = LaunchOptions.Public ?? GameSettings.HostPublicly,
			Password = LaunchOptions.Password.Length > 0
				? LaunchOptions.Password
				: GameSettings.HostPassword,
			SessionName = LaunchOptions.SessionName.Length > 0
				? LaunchOptions.SessionName
				: record.Name,
			LocalCharacter = character,
		};
		return request;
	}

	// -- Screen flow -------------------------------------------------------

	private void TryContinueLast()
	{
		// With no last world, continue falls back to the main menu instead of failing.
		WorldRecord last = WorldLibrary.LastPlayed;
		if (last == null)
		{
			GD.Print("[boot] -continue: no last session found; showing main menu.");
			ShowMainMenu();
			return;
		}

		CharacterProfile character = LaunchCharacter();
		GD.Print(
			$"[boot] -continue: resuming '{last.Name}' "
				+ $"(preset '{last.PresetId}', seed {last.Seed})"
		);
		// Port and player cap come from the launch options here, unlike PlayWorld, which uses
		// GameSettings.
		StartSession(
			new SessionRequest
			{
				Role = SessionRole.Host,
				WorldId = last.WorldId,
				Seed = last.Seed,
				PresetId = last.PresetId,
				Difficulty = last.Difficulty,
				Port = LaunchOptions.Port,
				MaxPlayers = LaunchOptions.MaxPlayers,
				Public = LaunchOptions.Public
					?? GameSettings.HostPublicly,
				Password = LaunchOptions.Password.Length > 0
					? LaunchOptions.Password
					: GameSettings.HostPassword,
				SessionName = LaunchOptions.SessionName.Length > 0
					? LaunchOptions.SessionName
					: last.Name,
				LocalCharacter = character,
			}
		);
	}

	private void ShowMainMenu()
	{
		_backdrop?.ShowBackdrop(0.35f);
		_backdrop?.SetCameraView(MenuCameraView.MainMenu, 1f);
		_backdrop?.SetDim(0f, 0.25f);
		Show(
			new MainMenuScreen
			{
				OnContinue = () =>
				{
					// Continue resumes the last played world only with a character and a remembered
					// seed; a seed of zero counts as none.
					if (CharacterStore.Selected != null
						&& GameSettings.LastWorldSeed != 0)
						TryContinueLast();
					else
						ShowWorlds();
				},
				OnWorlds = ShowWorlds,
				OnJoin = ShowJoinSetup,
				OnCharacters = () =>
				{
					_backdrop?.ShowBackdrop(0.35f);
					_backdrop?.SetCameraView(MenuCameraView.Survivors, 1f);
					_backdrop?.SetDim(0.35f, 0.25f);
					Show(new CharacterScreen { OnBack = ShowMainMenu });
				},
				OnSettings = () =>
				{
					_backdrop?.ShowBackdrop(0.35f);
					_backdrop?.SetCameraView(MenuCameraView.Settings, 1f);
					_backdrop?.SetDim(0.4f, 0.25f);
					Show(new SettingsScreen { OnClose = ShowMainMenu });
				},
				OnQuit = () =>
				{
					// The status screen stays up while the tree quit is processed.
					Show(new StatusScreen { Heading = "Quitting", Message = "Shutting down..." });
					GetTree().Quit();
				},
			}
		);
	}

	private void ShowWorlds()
	{
		_backdrop?.ShowBackdrop(0.35f);
		// Reloaded before WorldsScreen is built, so the screen sees the current library.
		WorldLibrary.Reload();
		_backdrop?.SetCameraView(MenuCameraView.Worlds, 1f);
		_backdrop?.SetDim(0.35f, 0.25f);
		Show(
			new WorldsScreen
			{
				OnPlay = PlayWorld,
				OnCreate = ShowCreateWorld,
				OnBack = ShowMainMenu,
			}
		);
	}

	private void ShowCreateWorld()
	{
		_backdrop?.ShowBackdrop(0.35f);
		_backdrop?.SetCameraView(MenuCameraView.Worlds, 1f);
		_backdrop?.SetDim(0.35f, 0.25f);
		Show(
			new CreateWorldScreen
			{
				OnStart = StartSession,
				OnBack = ShowWorlds,
			}
		);
	}

	/// <summary>
	/// Hosts a saved world under its own name with the host settings and the
	/// selected character.
	/// </summary>
	private void PlayWorld(WorldRecord world)
	{
		// Unlike the launch paths, the character is the selected profile as is, with no
		// auto-create or rename. Port and max players come from GameSettings, and only Public and
		// Password can be overridden by launch options.
		var request = new SessionRequest
		{
			Role = SessionRole.Host,
			WorldId = world.WorldId,
			Seed = world.Seed,
			PresetId = world.PresetId,
			Difficulty = world.Difficulty,
			Port = GameSettings.HostPort,
			MaxPlayers = GameSettings.MaxPlayers,
			Public = LaunchOptions.Public ?? GameSettings.HostPublicly,
			Password = LaunchOptions.Password.Length > 0
				? LaunchOptions.Password
				: GameSettings.HostPassword,
			SessionName = world.Name,
			LocalCharacter = CharacterStore.Selected,
		};
		StartSession(request);
	}

	private void ShowJoinSetup()
	{
		_backdrop?.ShowBackdrop(0.35f);
		_backdrop?.SetCameraView(MenuCameraView.Join, 1f);
		_backdrop?.SetDim(0.35f, 0.25f);
		Show(
			new JoinScreen
			{
				OnJoin = StartSession,
				OnBack = ShowMainMenu,
			}
		);
	}

	/// <summary>Shows a modal screen, animating out whatever was there.</summary>
	private void Show(Control screen)
	{
		// On the first call _screen is null and Dismiss ignores it.
		Dismiss(_screen);
		_screen = screen;
		_layer.AddChild(screen);
		// Every screen frees the mouse so menus can be clicked, even over the game.
		if (!LaunchOptions.Headless)
			Input.MouseMode = Input.MouseModeEnum.Visible;
	}

	private void ClearScreen()
	{
		Dismiss(_screen);
		_screen = null;
	}

	/// <summary>
	/// Lets a menu screen dismiss itself; any other screen is freed.
	/// </summary>
	private static void Dismiss(Control screen)
	{
		// A MenuScreen tears itself down; any other control is queued for freeing. Null is skipped
		// by the null-conditional call.
		if (screen is MenuScreen menu)
			menu.Dismiss();
		else
			screen?.QueueFree();
	}

	private void ShowError(string heading, string message)
	{
		// Dismissing an error always leads back to the main menu.
		Show(
			new StatusScreen
			{
				Heading = heading,
				Message = message,
				IsError = true,
				OnDismiss = ShowMainMenu,
			}
		);
	}

	// -- Session (host + play) ---------------------------------------------

	private void StartSession(SessionRequest request)
	{
		_backdrop?.HideBackdrop(0f);
		if (request.Role == SessionRole.Host)
		{
			// A known world is remembered as the last one played.
			WorldRecord record = WorldLibrary.Find(request.PresetId, request.Seed);
			if (record != null)
				WorldLibrary.MarkPlayed(record);
		}

		Show(
			new StatusScreen
			{
				Heading = request.Role == SessionRole.Host ? "Starting world" : "Connecting",
				Message = request.Role == SessionRole.Host
					? $"Opening port {request.Port}…"
					: $"Contacting {request.Address}:{request.Port}…",
			}
		);

		// On failure the session is null and the failure text is shown; _session and its handlers
		// stay untouched.
		GameSession session = GameSession.Launch(GetTree(), request, out string failure);
		if (session == null)
		{
			ShowError("Could not start", failure);
			return;
		}

		_session = session;
		// Handlers are attached only after a successful launch; OnSessionClosed removes them
		// again.
		session.WorldReady += OnSessionReady;
		session.Closed += OnSessionClosed;
	}

	private void OnSessionReady()
	{
		_backdrop?.HideBackdrop(0f);
		if (_session == null)
			return;

		// The loading screen replaces the connecting screen until _Process sees the body ready and
		// the player released.
		Show(new StatusScreen { Heading = "Loading", Message = "Building terrain..." });
		_waitingForWorld = true;
		SetProcess(true);
	}

	private void UpdateRespawnLoading()
	{
		var runtime = _session?.Runtime;
		// Respawn handling starts only once the HUD exists and the first load has finished.
		if (runtime == null || _hud == null || _waitingForWorld)
			return;

		// A runtime that stops releasing the player while the HUD is up is treated as a respawn.
		// The HUD is hidden and the start tick recorded.
		if (!_respawnLoading && !runtime.IsPlayerReleased)
		{
			_respawnLoading = true;
			_respawnShownAtMs = Time.GetTicksMsec();
			_hud.Visible = false;
			_backdrop?.HideBackdrop(0f);
			Show(
				new StatusScreen
				{
					Heading = "Respawning",
					Message = "Finding solid ground...",
				}
			);
			return;
		}

		// Only meaningful while _respawnLoading is true, which the condition below requires.
		ulong elapsed = Time.GetTicksMsec() - _respawnShownAtMs;
		// A missing tree, grass or prop system counts as settled.
		bool cover = (runtime.Trees?.IsSettled ?? true)
			&& (runtime.Grass?.IsSettled ?? true)
			&& (runtime.Props?.IsSettled ?? true);
		bool coverTimedOut = elapsed >= RespawnScreenMaxMs;
		// Example: a player released at 300 ms is held until 800 ms. If grass never settles, the
		// screen lifts at 10,000 ms.
		if (
			_respawnLoading
			&& runtime.IsPlayerReleased
			&& elapsed >= RespawnScreenMinMs
			&& (cover || coverTimedOut)
		)
		{
			_respawnLoading = false;
			ClearScreen();
			_backdrop?.HideBackdrop(0f);
			_hud.Visible = true;
			_session.LocalClient?.SetGameInputEnabled(true);
		}
	}

	private void FinishLoading()
	{
		if (_session == null)
			return;

		ClearScreen();
		_backdrop?.HideBackdrop(0f);
		// The HUD is created once per session and freed in OnSessionClosed.
		_hud = new SessionHud
		{
			Name = "SessionHud",
			Session = _session,
			OnLeave = LeaveSession,
			OnSettings = ShowSettingsOverGame,
		};
		_layer.AddChild(_hud);
		_session.LocalClient?.SetGameInputEnabled(true);
	}

	/// <summary>Opens settings from the pause menu; back returns to pause.</summary>
	private void ShowSettingsOverGame()
	{
		// ExternalMenuOpen stays true while settings cover the game and is cleared only after
		// pause is reopened.
		if (_hud != null)
			_hud.ExternalMenuOpen = true;

		_hud?.ClosePause();
		Show(
			new SettingsScreen
			{
				CustomBackdropAlpha = 0.22f,
				CustomBackdropBlurLod = 1.75f,
				OnClose = () =>
				{
					// Clearing leaves _screen null, so the pause menu is the only overlay again.
					ClearScreen();
					_hud?.ReopenPause();
					if (_hud != null)
						_hud.ExternalMenuOpen = false;
					_hud?.ApplyThemeUpdate();
				},
			}
		);
	}

	private void LeaveSession()
	{
		_backdrop?.HideBackdrop(0f);
		Show(new StatusScreen { Heading = "Leaving", Message = "Disconnecting..." });
		// An empty reason is the case OnSessionClosed handles with the main menu instead of an
		// error.
		_session?.Leave("");
	}

	private void OnSessionClosed(string reason)
	{
		// Clears a pending load so _Process stops polling a session that is gone.
		_waitingForWorld = false;
		if (_session != null)
		{
			// Unhooking before dropping the reference keeps a closed session from calling back
			// into this node.
			_session.WorldReady -= OnSessionReady;
			_session.Closed -= OnSessionClosed;
			_session = null;
		}
		_hud?.QueueFree();
		_hud = null;
		// The world went away with the session; refresh the menu's survivor.
		_backdrop?.Terrain?.RefreshSurvivor();

		// A non-empty reason is shown as an error; an empty one goes straight to the main menu.
		if (reason.Length > 0)
		{
			_backdrop?.HideBackdrop(0f);
			ShowError("Session ended", reason);
		}
		else
		{
			ShowMainMenu();
		}
	}
}
