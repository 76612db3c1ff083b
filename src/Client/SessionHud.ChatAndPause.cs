/*
 * Runs the session HUD's chat line, message-log notices, debug readout, hotbar scrolling and pause
 * handling. OpenChat, SubmitChat, RecallChatHistory and CloseChat share the history list, its
 * cursor, the stashed draft and the completer, and each of them resets some of that shared state.
 * SubmitChat sends a line as team chat, a slash command or plain chat, then closes the chat. Slash
 * commands on a joined client are sent to the host unless they are marked to run on the client.
 * Gamepad back and pause buttons close the frontmost overlay first and open or close the pause
 * screen only when no overlay was closed.
 */
using System.Text;

using Godot;

using Zalteno.Core.Audio;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Net;
using Zalteno.Core.Server;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client
{
	public sealed partial class SessionHud : Control
	{
		/// <summary>
		/// Widgets that were never built or have been freed fail the IsInstanceValid check and are
		/// skipped.
		/// </summary>
		public void ApplyThemeUpdate()
		{
			if (VitalBars is { } vb && GodotObject.IsInstanceValid(vb))
			{
				vb.Theme = Inventory.InventoryTheme.ThemeVitals;
			}

			if (_statusEffects is { } se && GodotObject.IsInstanceValid(se))
			{
				se.Theme = Inventory.InventoryTheme.ThemeVitals;
			}

			if (_equippedView is { } ev && GodotObject.IsInstanceValid(ev))
			{
				ev.Theme = Inventory.InventoryTheme.ThemeInventory;
			}

			if (_hotbar is { } hb && GodotObject.IsInstanceValid(hb))
			{
				hb.Theme = Inventory.InventoryTheme.ThemeInventory;
			}
		}

		private void RefreshInfo()
		{
			// The readout is built only while the debug panel is shown, so a hidden panel costs
			// nothing per call.
			if (!_debugInfo.Visible) return;

			var network   = NetworkService.Instance;
			// The host describes how it is listening, while a joined client labels the remote host
			// and falls back to "the host".
			var serverKey = Session.IsAuthority
				                ? (network.LocalOnly ? "local only" : $"port {network.Port}")
				                : ServerLabel.For(Session.SessionName, network.RemoteAddress,
				                                  network.Port, "the host");
			var ping = Session.IsAuthority ? 0 : network.PingTo(1);
			// A negative ping prints as "?". The host gets an empty string here, so its player
			// line has no ping part.
			var lag  = Session.IsAuthority ? string.Empty : "   ping " + (ping < 0 ? "?" : ping.ToString()) + "ms";

			var builder = new StringBuilder();
			builder.AppendLine($"{Session.SessionName} [{Session.World.Title}]   FPS: {Engine.GetFramesPerSecond()}");
			builder.AppendLine($"{serverKey}   players {Session.Bodies.Count}/{Session.MaxPlayers}{lag}");

			// This is null when there is no local client or body, and then the XYZ line and all
			// the location lines below are left out.
			var here = Session.LocalClient?.Body?.GlobalPosition;

			if (here is { } at)
			{
				builder.AppendLine($"XYZ: {at.X:F1} / {at.Y:F1} / {at.Z:F1}");
			}

			if (TimeManager.Instance is { } time)
			{
				var season = time.LockedSeason is not null ? $"{time.CurrentSeason}, locked" : $"{time.CurrentSeason}";
				builder.AppendLine($"{time.Hour:D2}:{time.Minute:D2} ({time.CurrentPhase})   " +
				                   $"Y{time.Year} D{time.DayOfYear} ({season})");
			}

			if (WeatherManager.Instance is { } weather)
			{
				builder.AppendLine(weather.Describe());
				// Snow depth and cloud coverage are multiplied by 100, so a depth of 0.25 prints
				// "25cm" and a coverage of 0.4 prints "40%".
				builder.AppendLine($"wet {weather.SurfaceWetness:F2}   snow {weather.SnowDepth * 100f:F0}cm   " +
				                   $"cloud {weather.LiveCloudCoverage * 100f:F0}%   fog {weather.LiveFogginess:F2}");
			}

			var runtime = Session.Runtime;

			if (runtime is not null)
			{
				if (here is { } where)
				{
					var biome = runtime.BiomeAt(where.X, where.Z);
					var tile  = runtime.Field.Sample(where.X, where.Z);
					builder.AppendLine($"{biome}   {tile.Temperature:F1}°C   {tile.Moisture:F2} hum");

					if (Session?.LocalClient?.Body is { } player)
					{
						// What the feet are standing on, and how the ground is treating them.
						var grip = player.Footing;
						builder.AppendLine($"Ground: {grip.Kind}   tyre x{grip.TyreGrip:F2}   foot x{grip.FootGrip:F2}   pace x{grip.FootSpeed:F2}");
					}

					// When KindAt finds no region, the label reads "open sea". A strength of 0.5
					// prints "(50%)".
					var region = runtime.Field.Regions.KindAt(where.X, where.Z, out var kind, out var strength)
						            ? $"{Regions.NameOf(kind)} ({strength * 100f:0}%)" : "open sea";
					builder.AppendLine($"Frontier: {Frontier.NameOf(Frontier.RingAt(runtime.Preset, where.X, where.Z), runtime.Preset)}   Region: {region}");
				}

				builder.AppendLine($"Seed: {runtime.Seed}   Preset: {runtime.Preset.Id}");
			}

			builder.AppendLine(MusicDirector.Instance is { } music ? music.Describe() : "Music: off (silent run)");

			// TrimEnd removes the newline that the last AppendLine left behind.
			_debugInfo.Text = builder.ToString().TrimEnd();
		}

		private void ScrollHotbar(int step)
		{
			// If any of these checks fails, the wheel event is left unhandled for other controls.
			if (Input.MouseMode != Input.MouseModeEnum.Captured || _map is not null ||
			    _bag is not null || _crafting is not null || _build is not null || _chatInput.Visible ||
			    HotbarLocked(Session?.LocalClient?.Body) ||
			    _carried is not { } inventory || !GodotObject.IsInstanceValid(inventory))
			{
				return;
			}

			const int Columns = 9;

			// The double modulo keeps negative steps inside 0..8. From slot 0 with a step of -1,
			// -1 % 9 gives -1, adding 9 gives 8, and 8 % 9 is 8, so the selection wraps to the
			// last slot.
			inventory.Selected = ((inventory.Selected + step) % Columns + Columns) % Columns;
			GetViewport()?.SetInputAsHandled();
		}

		/// <summary>
		/// A null body counts as unlocked.
		/// </summary>
		internal static bool HotbarLocked(Zalteno.Core.Actor.Player.PlayerController? body) =>
			body is not null && (body.IsPiloting || body.HandsStowed);

		private void UpdateFrontier()
		{
			if (Session?.LocalClient?.Body is not { } movingBody || Session.Runtime is not { } world)
			{
				return;
			}

			var where = movingBody.GlobalPosition;

			// A region change counts only on land (height at least 1), well inside a region
			// (strength at least 0.8) and when the kind differs from the one recorded. Weak border
			// readings never change _region.
			if (world.Field.Height(where.X, where.Z) < 1.0f ||
			    !world.Field.Regions.KindAt(where.X, where.Z, out var kind, out var strength) || strength < 0.8f ||
			    kind == _region)
			{
				return;
			}

			// The previous value is kept so the first reading can be told apart from later ones.
			var first = _region;

			_region = kind;

			// The first reading of the default region, Heartland, is recorded silently, but a first
			// reading of any other region is still announced.
			if (first is null && kind == RegionKind.Heartland)
			{
				return;
			}

			var ring = Frontier.RingAt(world.Preset, where.X, where.Z);

			AppendNotice($"Entering {Regions.NameOf(kind)}, in {Frontier.NameOf(ring, world.Preset)}. {Regions.HintOf(kind)}");
		}

		private void AppendNotice(string text)
		{
			// Only the last notice is remembered. A repeat of the same text within
			// NoticeRepeatWindowMs is dropped, so the sequence A, A, B, A still shows A, B, A.
			var now = Time.GetTicksMsec();

			if (text == _lastNoticeText && now - _lastNoticeTime < NoticeRepeatWindowMs)
			{
				return;
			}

			_lastNoticeText = text;
			_lastNoticeTime = now;
			_log!.Append(MessageLogView.Kind.Action, text, new Color("#8fb3a0"));
		}

		/// <summary>
		/// This lets other code post notices through the same repeat filter.
		/// </summary>
		public void Notice(string text) => AppendNotice(text);

		private void OnSkillLeveledUp(string skillId, int level)
		{
			var skill = SkillDatabase.Get(skillId);
			// An unknown skill id falls back to showing the raw id.
			var name  = skill?.Name ?? skillId;
			AppendNotice($"{name} reached level {level}");
		}

		private void AppendChat(string from, string text)
		{
			// A sender of "*" marks a system line, which is shown as an action without a speaker
			// name.
			if (from == "*")
			{
				_log!.Append(MessageLogView.Kind.Action, text, new Color("#8ea2b8"));
				return;
			}

			_log!.AppendSaid(from, text);
		}

		private void AppendTeamChat(string from, string text, int team) =>
			_log!.AppendSaid(from, text, "Team", TeamColors.Of(team));

		internal LineEdit?        ChatInput => _chatInput;
		internal MessageLogView?  Log       => _log;

		public void AppendAction(string text, Color colour) => _log!.Append(MessageLogView.Kind.Action, text, colour);
		internal void AppendChatLog(string text) => _log!.Append(MessageLogView.Kind.Chat, text, new Color("#8ea2b8"));

		private void OnPadConnection(string name, bool connected) => AppendChatLog(
			connected
				? "Controller connected: " + name + ". Its buttons are set in Settings > Controls > Gamepad."
				: "Controller disconnected: " + name + ".");

		public void AppendChatMarkup(string markup, string plain) =>
			_log!.AppendMarkup(MessageLogView.Kind.Chat, markup, plain, new Color("#8ea2b8"));

		internal void OpenChat(string initialText = "")
		{
			// The caret goes to the end so typing continues after any initial text, such as a
			// leading "/".
			_chatInput.Visible = true;
			_chatInput.Text    = initialText;
			_chatInput.CaretColumn = _chatInput.Text.Length;
			// Focus can only land on a control that is inside the tree.
			if (_chatInput.IsInsideTree())
			{
				_chatInput.GrabFocus();
			}

			// A cursor equal to Count means the user is on the current draft rather than on a
			// history entry.
			_commandHistoryCursor = _commandHistory!.Count;
			_stashedChatInput     = string.Empty;
			_completer?.Reset();
			RefreshGameInput();
			_log!.IsOpen = true;
		}

		internal void CloseChat()
		{
			_chatInput.Visible = false;
			_chatInput.Text = string.Empty;
			if (_chatInput.IsInsideTree())
			{
				_chatInput.ReleaseFocus();
			}

			_commandHistoryCursor = _commandHistory!.Count;
			_stashedChatInput     = string.Empty;
			_completer?.Reset();
			_log!.IsOpen = false;

			// Focus goes back to an open map so that it keeps receiving input once chat closes.
			if (_map is { } map && GodotObject.IsInstanceValid(map) && map.IsInsideTree())
			{
				map.GrabFocus();
			}

			// While the pause screen is open, game input is not refreshed here. ClosePause
			// refreshes it when the pause screen closes.
			if (_pause is null)
			{
				RefreshGameInput();
			}
		}

		internal void SubmitChat(string text)
		{
			// Blank lines are not stored, but they are still routed below.
			if (text.Trim().Length > 0) // Only save actual text
			{
				_commandHistory!.Add(text);

				// The oldest entries are dropped so the history holds at most MaxHistory lines.
				while (_commandHistory.Count > MaxHistory)
				{
					_commandHistory.RemoveAt(0);
				}
			}

			_commandHistoryCursor = _commandHistory!.Count;
			_stashedChatInput     = string.Empty;
			_completer?.Reset();

			// The team-line check comes first, so a line that passes it is sent as team chat even
			// if it starts with '/'.
			if (GameSession.IsTeamLine(text, out var teamLine))
			{
				Session?.SendTeamChat(teamLine);
			}
			else if (text.StartsWith('/'))
			{
				ProcessCommand(text);
			}
			else
			{
				Session?.SendChat(text);
			}

			// Chat closes after every submit, commands included.
			CloseChat();
		}

		internal void RecallChatHistory(int step)
		{
			_completer?.Reset();

			if (_chatInput is null || _commandHistory!.Count == 0)
			{
				return;
			}

			// Leaving the draft position saves what was typed, so stepping back down past the
			// newest entry restores it.
			if (_commandHistoryCursor == _commandHistory.Count)
			{
				_stashedChatInput = _chatInput.Text;
			}

			// The cursor is clamped to 0..Count, where Count is the draft slot. With 3 entries and
			// the cursor at 3, a step of -1 moves to 2, the newest entry. A step of +1 at 3 stays
			// at 3 and returns early.
			var next = Mathf.Clamp(_commandHistoryCursor + step, 0, _commandHistory.Count);

			if (next == _commandHistoryCursor)
			{
				return;
			}

			_commandHistoryCursor = next;
			_chatInput.Text = _commandHistoryCursor < _commandHistory.Count
				                  ? _commandHistory[_commandHistoryCursor]
				                  : _stashedChatInput;
			_chatInput.CaretColumn = _chatInput.Text.Length;
		}

		private void ProcessCommand(string commandLine)
		{
			var line = commandLine.Trim();
			// An empty line, or slashes alone, does nothing.
			if (line.TrimStart('/').Length == 0)
			{
				return;
			}

			// The console's commands reach into the world and the player: on a server that is where
			// they must run, and only there. A joined client asks the host instead, on the same
			// /command line it would have typed locally.
			if (Session is { } session && !session.IsAuthority && !ConsoleCommands.RunsOnClient(line))
			{
				session.SendCommand(line.TrimStart('/'));
				return;
			}

			// Commands reach this point on the host, or on a client when they are client-side. Any
			// non-blank output is written to the chat log.
			var output = _commands!.Execute(line);
			if (!string.IsNullOrWhiteSpace(output))
			{
				AppendChatLog(output);
			}
		}

		// A thin wrapper over TimeManager's parser.
		private static bool TryParseTime(string timeStr, out int hours, out int minutes) =>
			TimeManager.TryParseTime(timeStr, out hours, out minutes);

		/// <summary>
		/// Closes one overlay per call, in this fixed priority order. It returns false when nothing
		/// was open so the caller can fall back. The map is skipped while chat is visible.
		/// </summary>
		private bool CloseFrontOverlay()
		{
			if (_emoteWheel is not null)
			{
				CloseEmoteWheel();
			}
			else if (_map is not null && !_chatInput.Visible)
			{
				CloseMap();
			}
			else if (_build is not null)
			{
				CloseBuildMenu();
			}
			else if (_crafting is not null)
			{
				CloseCrafting();
			}
			else if (_stove is not null)
			{
				CloseStove();
			}
			else if (_totem is not null)
			{
				CloseTotem();
			}
			else if (_bag is not null)
			{
				CloseBag();
			}
			else
			{
				return false;
			}

			return true;
		}

		private bool ReadPadButton(InputEventJoypadButton pad)
		{
			// While any of these is active, the event is not consumed.
			if (_externalMenuOpen || _deathScreen is not null || _chatInput.Visible)
			{
				return false;
			}

			// The pause button first closes the journal, the gate, the code pad or an overlay, and
			// toggles pause only when none of them was open. It always consumes the event.
			if (pad.IsAction(Interned.Name("menu_pause")))
			{
				if (_journal is not null)
				{
					CloseJournal();
				}
				else if (_gate is not null)
				{
					CloseGate();
				}
				else if (_codePad is not null)
				{
					CloseCodePad();
				}
				else if (!CloseFrontOverlay())
				{
					TogglePause();
				}

				return true;
			}

			// Apart from the pause button, only B is handled here, and it acts as back: it closes
			// the pause screen first, otherwise an overlay.
			if (pad.ButtonIndex != JoyButton.B)
			{
				return false;
			}

			if (_pause is not null)
			{
				ClosePause();
				return true;
			}

			return CloseFrontOverlay();
		}

		private void TogglePause()
		{
			// Chat, crafting and the bag are each closed ahead of the pause screen. A new pause
			// screen is created only when none of them and no pause screen is open.
			if (_chatInput.Visible)
			{
				CloseChat();
				return;
			}

			if (_crafting is not null)
			{
				CloseCrafting();
				return;
			}

			if (_bag is not null)
			{
				CloseBag();
				return;
			}

			if (_pause is not null)
			{
				ClosePause();
				return;
			}

			_pause = new PauseScreen
			         {
				         OnResume   = ClosePause,
				         OnSettings = OnSettings,
				         OnCredits  = OnCredits,
				         OnLeave    = OnLeave,
			         };

			AddChild(_pause);
			RefreshGameInput();
		}

		public void ClosePause()
		{
			if (_pause is null)
			{
				return;
			}

			// The field is cleared before RefreshGameInput so the refresh sees the pause screen as
			// closed.
			_pause.Dismiss();
			_pause = null;
			RefreshGameInput();
		}

		/// <summary>
		/// Opens the pause screen, unless it is already open.
		/// </summary>
		public void ReopenPause()
		{
			// Unlike TogglePause, this never closes chat, the bag, crafting or an already open
			// pause screen.
			if (_pause is not null)
			{
				return;
			}

			_pause = new PauseScreen
			         {
				         OnResume   = ClosePause,
				         OnSettings = OnSettings,
				         OnCredits  = OnCredits,
				         OnLeave    = OnLeave,
			         };

			AddChild(_pause);
			RefreshGameInput();
		}
	}
}
