/*
 * Turns world, combat and progression events into message-log lines, sounds and journal reports,
 * runs the modal screens (root gate, dungeon code pad, death screen), and decides whether gameplay
 * input should reach the local client. The world-event handlers report counts to JournalStore
 * first, then append a gold line to _log only for states that have a message. The gate's action
 * callbacks read the local body's position and send a request through Session.Roots, and nothing
 * changes locally until the server answers. Every screen open or close ends with RefreshGameInput,
 * which recomputes GameInputWanted from the open-screen fields, so any new screen field has to be
 * added there too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Roots;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Roots;
using static Zalteno.Core.World.Roots.DungeonDoors;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Client
{
	public sealed partial class SessionHud : Control
	{
		// ---------------------------------------------------------------- events

		private void OnSurgeChanged(SurgeState state)
		{
			// The journal hears every surge state, including ones that produce no message, before
			// the text is chosen.
			Zalteno.Core.World.Progression.JournalStore.Current.ReportSurge((int)state);

			// Only Pending, Active and Survived have a line; any other state maps to null, so no
			// log entry and no sound.
			string? msg = state switch
			{
				SurgeState.Pending => "The network hums as one. The next night will be heard.",
				SurgeState.Active => "The seams burn white. Everything within a day's walk is coming.",
				SurgeState.Survived => "Dawn. The ground around every node is held.",
				_ => null,
			};
			if (msg is not null)
			{
				_log.Append(MessageLogView.Kind.Action, msg, UiKit.Gold);
				Sfx.PlayFlat(SfxCue.CraftDone, 0f);
			}
		}

		/// <summary>
		/// The journal reports run on every call, fresh or not; the log line and sound only when
		/// fresh is true. The ending fragment is keyed by the local account id and the world seed.
		/// </summary>
		private void OnNodeRooted(MonolithId node, long byPeer, bool fresh)
		{
			var field = Session.Roots;
			// With no network, the node total is reported as 0 instead of throwing.
			Zalteno.Core.World.Progression.JournalStore.Current.ReportConvergence(field.RootedCount, field.Network?.Nodes.Count ?? 0, (int)field.Ending);
			var myId = Zalteno.Core.App.PlayerAccount.Current.Id;
			Zalteno.Core.World.Progression.JournalStore.Current.ReportEndingFragment((int)field.Ending, myId, Session.WorldSeed);

			if (fresh)
			{
				// The all-rooted line takes priority, even when the local peer rooted that last
				// node; otherwise it tells a local rooting apart from one elsewhere.
				string msg = field.IsAllRooted()
					? "Every node is rooted. The First Spire is calling."
					: (byPeer == NetworkService.Instance.LocalPeerId
						? "The Warden falls. The ground holds."
						: "A node has been rooted somewhere in this world.");

				_log.Append(MessageLogView.Kind.Action, msg, UiKit.Gold);
				Sfx.PlayFlat(SfxCue.CraftDone, 0f);
			}
		}

		/// <summary>
		/// Sends the same journal reports as OnNodeRooted, but uses the ending passed in rather
		/// than reading field.Ending.
		/// </summary>
		private void OnEndingChanged(RootEnding ending)
		{
			var field = Session.Roots;
			Zalteno.Core.World.Progression.JournalStore.Current.ReportConvergence(field.RootedCount, field.Network?.Nodes.Count ?? 0, (int)ending);

			var myId = Zalteno.Core.App.PlayerAccount.Current.Id;
			Zalteno.Core.World.Progression.JournalStore.Current.ReportEndingFragment((int)ending, myId, Session.WorldSeed);

			string? msg = ending switch
			{
				RootEnding.Wake => "The Fog is thinning. Something has been let go.",
				RootEnding.Hold => "The Fog is sealed. The ground round every node is a wall.",
				RootEnding.Sever => "The Root is cut. The spires are silent.",
				_ => null,
			};
			if (msg is not null)
			{
				_log.Append(MessageLogView.Kind.Action, msg, UiKit.Gold);
				Sfx.PlayFlat(SfxCue.CraftDone, 0f);
			}
		}

		private void OnMobKilled(string speciesName, Vector3 at, long killerPeer)
		{
			long local = NetworkService.Instance.LocalPeerId;
			// A zero killer never counts as a local kill, even if LocalPeerId were also zero.
			if (killerPeer != 0 && killerPeer == local)
			{
				_log.Append(MessageLogView.Kind.Action, $"You killed {speciesName}.", UiKit.Gold);
				return;
			}

			// Not ours, and maybe nowhere near us: ignore anything outside earshot.
			var localBody = Session?.LocalClient?.Body;
			// Without a local body there is no distance to measure, so other kills are dropped.
			if (localBody is null || localBody.GlobalPosition.DistanceTo(at) > NearbyDeathRadius)
				return;

			var teal = new Color("#8fb3a0");
			// A negative killer id that is still a live body in Session.Bodies is logged as a bot
			// kill. A freed or missing bot falls through to the plain line.
			if (killerPeer < 0 && Session.Bodies.TryGetValue(killerPeer, out var bot) && GodotObject.IsInstanceValid(bot))
			{
				string botName = GameSession.DisplayNameOf(bot);
				string hex = teal.ToHtml(false);
				// Names are escaped so brackets in them show as text rather than being read as
				// tags; the second string is the unmarked text for the same entry.
				_log.AppendMarkup(
					MessageLogView.Kind.Action,
					$"[color=#{hex}]{MessageLogView.Escape(speciesName)} died nearby by bot [b]{MessageLogView.Escape(botName)}[/b].[/color]",
					$"{speciesName} died nearby by bot {botName}.",
					teal);
				return;
			}

			_log.Append(MessageLogView.Kind.Action, $"{speciesName} died nearby.", teal);
		}

		private void OnPlayerKilled(long victimPeer, string victimName, Vector3 at, long killerPeer)
		{
			long local = NetworkService.Instance.LocalPeerId;
			// Only our own kills, and never of ourselves.
			if (killerPeer == 0 || killerPeer != local || victimPeer == local)
				return;

			// Stamps the kill time so OnAnyPlayerDied can skip its own "died nearby" line for the
			// same victim within 2000 ms.
			_recentPlayerKillLogs[victimPeer] = Time.GetTicksMsec();
			_log.Append(MessageLogView.Kind.Action, $"You killed {victimName}.", UiKit.Gold);
		}

		private void OnAnyPlayerDied(PlayerController victim)
		{
			var localBody = Session?.LocalClient?.Body;
			if (localBody is null || victim == localBody)
				return;

			if (localBody.GlobalPosition.DistanceTo(victim.GlobalPosition) > NearbyDeathRadius)
				return;

			// If the victim's body is not in Session.Bodies, victimPeer stays 0, the duplicate
			// check is skipped and the line is always logged.
			long victimPeer = 0;
			string victimName = GameSession.DisplayNameOf(victim);
			foreach (var kv in Session.Bodies)
			{
				long peer = kv.Key;
				Node3D body = kv.Value;
				if (body == victim)
				{
					victimPeer = peer;
					break;
				}
			}

			// Don't spam if the death was already reported as the local player's kill.
			if (victimPeer != 0 && _recentPlayerKillLogs.TryGetValue(victimPeer, out var lastKillMsec) && Time.GetTicksMsec() - lastKillMsec < 2000)
				return;

			// Example: a kill logged at tick 10000 suppresses a death seen at 11500 (1500 < 2000),
			// but a death seen at 12500 is logged.
			_log.Append(MessageLogView.Kind.Action, $"{victimName} died nearby.", UiKit.Bad);
		}

		private void OnWalkCompleted()
		{
			Zalteno.Core.World.Progression.JournalStore.Current.ReportRootwalk();
			_log.Append(MessageLogView.Kind.Action, "You come up out of the Root.", UiKit.Gold);
		}

		private void OnRootRefused(RootRequest what, long id)
		{
			// For Attune, a chain field gets the unlock wording and any other field the cell
			// wording. Request kinds not listed get the cell-and-load line.
			string say = what switch
			{
				RootRequest.Attune => RootField.Current is { IsChain: true }
					? "This monolith wakes by being unlocked, not by a cell."
					: "The node does not answer. It needs a Resonance Cell, and you at its foot.",
				RootRequest.Restore => "The passage will not open. Are you carrying everything it needs?",
				RootRequest.Root => RootRefusalLine(id),
				RootRequest.Ending => "The First Spire does not answer. Every node must be rooted, and you at one.",
				RootRequest.Descend => "The way down is shut. The dungeon must be unlocked, and you at its node.",
				RootRequest.Contract => "The spire will not post its task now. Is one already under way, and are you at its foot?",
				_ => "The Root will not carry you. It wants a cell and a light load.",
			};
			_log.Append(MessageLogView.Kind.Action, say, UiKit.Gold);
		}

		/// <summary>
		/// For a chain field, lists the node's unlock cost. For example, a cost of 3 of an id
		/// "iron_ore" with no database entry gives "3 iron ore". An empty cost, or a field that is
		/// not a chain, gets a fixed line.
		/// </summary>
		private static string RootRefusalLine(long id)
		{
			var field = RootField.Current;
			if (field is { IsChain: true })
			{
				var cost = field.UnlockCost(new MonolithId(id));
				if (cost.Count > 0)
				{
					string need = string.Join(", ", cost.Select(c =>
					{
						// Known items use their lowercased display name; unknown ids fall back to
						// the raw id with underscores turned into spaces.
						string name = ItemDatabase.Has(c.Item) ? ItemDatabase.Get(c.Item).DisplayName.ToLowerInvariant() : c.Item.Replace('_', ' ');
						return $"{c.Count} {name}";
					}));
					return $"Nothing stirs. The monolith wants: {need}.";
				}
				return "Nothing stirs.";
			}
			return "Nothing stirs. The dungeon wants the Surge survived, a joined node, and a cell.";
		}

		/// <summary>Opens the root gate at one node, or closes it if it is already open.</summary>
		private void OpenGate(RootNode node, PlayerInventory inventory)
		{
			// Works as a toggle: a second call while the gate is open only closes it.
			if (_gate is not null)
			{
				CloseGate();
				return;
			}

			// Closes the other panels first so the gate is the only one showing.
			CloseBag();
			CloseCrafting();
			CloseBuildMenu();
			CloseMap();

			// Each callback captures node and inventory as they are at open time; the screen
			// itself only calls back into this class.
			_gate = new RootGateScreen
			{
				Name = "RootGate",
				Node = node,
				OnClose = CloseGate,
				OnRestore = edge => RestorePassage(node, edge),
				OnWalk = destination => Rootwalk(node, destination, inventory),
				OnRoot = () => RootNode(node),
				OnDescend = () => DescendTo(node),
				OnChoose = choice => ChooseEnding(node, choice),
				OnContract = () => TakeContract(node),
				Carrying = item => inventory.Main.CountOf(item),
				TooHeavy = () => inventory.TotalWeight > inventory.CarryLimit * 0.75f,
				Bag = inventory.Main,
				OnDeposit = (slot, count) => DepositToCache(node, slot, count),
				OnWithdraw = (slot, count) => WithdrawFromCache(node, slot, count),
				Session = Session,
			};
			// RefreshGameInput must run after _gate is set so GameInputWanted sees the gate and
			// turns input off.
			AddChild(_gate);
			RefreshGameInput();
			if (_crosshair is not null) _crosshair.Visible = false;
		}

		/// <summary>
		/// With no local body, the deposit is silently dropped; the same holds for withdraw.
		/// </summary>
		private void DepositToCache(RootNode node, int slot, int count)
		{
			var body = Session.LocalClient?.Body;
			if (body is not null)
				Session.Roots.RequestDeposit(slot, count, node.Id, body.GlobalPosition);
		}

		private void WithdrawFromCache(RootNode node, int slot, int count)
		{
			var body = Session.LocalClient?.Body;
			if (body is not null)
				Session.Roots.RequestWithdraw(slot, count, node.Id, body.GlobalPosition);
		}

		public void CloseGate()
		{
			if (_gate is null) return;
			// ShowCrosshair rechecks the other panels, so the crosshair stays hidden if one is
			// still open.
			_gate.Dismiss();
			_gate = null;
			ShowCrosshair();
			RefreshGameInput();
		}

		/// <summary>
		/// Unlike OpenGate, this also closes the gate, because the two screens are never shown
		/// together.
		/// </summary>
		private void OpenCodePad(DungeonCodePadNode pad)
		{
			if (_codePad is not null)
			{
				CloseCodePad();
				return;
			}

			CloseBag();
			CloseCrafting();
			CloseBuildMenu();
			CloseMap();
			CloseGate();

			_codePad = new DungeonCodePadScreen
			{
				Name = "DungeonCodePad",
				WorldSeed = pad.WorldSeed,
				Slot = pad.Slot,
				OnClose = CloseCodePad,
				OnSubmitCode = code => Session?.Roots?.RequestUnlockBossDoor(pad.Slot, code),
			};
			AddChild(_codePad);
			RefreshGameInput();
			if (_crosshair is not null) _crosshair.Visible = false;
		}

		public void CloseCodePad()
		{
			if (_codePad is null) return;
			_codePad.Dismiss();
			_codePad = null;
			ShowCrosshair();
			RefreshGameInput();
		}

		private void RestorePassage(RootNode node, RootEdge edge)
		{
			var body = Session.LocalClient?.Body;
			if (body is not null)
				Session.Roots.RequestRestore(edge.Id, node.Id, body.GlobalPosition);
		}

		private void RootNode(RootNode node)
		{
			var body = Session.LocalClient?.Body;
			if (body is not null)
				Session.Roots.RequestRoot(node.Id, body.GlobalPosition);
		}

		/// <summary>
		/// Only descend closes the gate after its request; restore, root, contract and ending leave
		/// it open.
		/// </summary>
		private void DescendTo(RootNode node)
		{
			var body = Session.LocalClient?.Body;
			if (body is not null)
			{
				Session.Roots.RequestDescend(node.Id, body.GlobalPosition);
				CloseGate();
			}
		}

		private void TakeContract(RootNode node)
		{
			var body = Session.LocalClient?.Body;
			if (body is not null)
				Session.Roots.RequestContract(node.Id, body.GlobalPosition);
		}

		private void ChooseEnding(RootNode node, RootEnding choice)
		{
			var body = Session.LocalClient?.Body;
			if (body is not null)
				Session.Roots.RequestEnding(choice, node.Id, body.GlobalPosition);
		}

		/// <summary>
		/// Returns silently while the load is over 75% of the carry limit, and the gate stays open.
		/// </summary>
		private void Rootwalk(RootNode from, RootNode to, PlayerInventory inventory)
		{
			var body = Session.LocalClient?.Body;
			if (body is null) return;

			// A full load defeats the point of the whole thing.
			if (inventory.TotalWeight > inventory.CarryLimit * 0.75f)
				return;

			// The gate closes before the walk request goes out.
			CloseGate();
			Session.Roots.RequestWalk(from.Id, to.Id, body.GlobalPosition);
		}

		private void OnNoteDiscovered(JournalNote note)
		{
			_log.Append(MessageLogView.Kind.Action, $"Journal Discovered: {note.Title}", UiKit.Gold);
		}

		private void OnCarriedChanged()
		{
			if (_carried is null) return;
			// Any change to carried items also stamps the hotbar-use time.
			_hotbarUsedMsec = Time.GetTicksMsec();

			// Every non-empty stack in the main bag and equipment is reported on each change, so
			// the same item id is reported again while it is held.
			foreach (var stack in _carried.Main.Stacks.Concat(_carried.Equipment.Stacks))
			{
				if (!stack.IsEmpty)
					Zalteno.Core.World.Progression.JournalStore.Current.ReportItemAcquired(stack.ItemId);
			}
		}

		private void OnPieceSpawned(string itemId, Vector3 at)
		{
			var request = _carried?.LastBuildRequest;
			// A spawned piece counts as ours only if our last build request was under 10 s old and
			// within 3 m. A request 12 s old, or 4 m away, is ignored.
			if (request is { } r && Time.GetTicksMsec() - r.AtMs < 10000 && r.Place.DistanceTo(at) < 3.0)
			{
				Zalteno.Core.World.Progression.JournalStore.Current.ReportStructurePlaced(itemId);
			}
		}

		private void UpdateObjectivesAndSanctuary()
		{
			var body = Session?.LocalClient?.Body;
			var runtime = Session?.Runtime;
			if (body is null || runtime is null) return;

			// The first position seen becomes the origin for the Sanctuary check and is never
			// moved.
			_wokeAt ??= body.GlobalPosition;
			// 1. Away the Sanctuary
			if (body.GlobalPosition.DistanceSquaredTo(_wokeAt.Value) > 2500.0) // 50m
			{
				// 2500 is the squared distance, so this fires beyond 50 m, and it fires again on
				// every call while out there.
				Zalteno.Core.World.Progression.JournalStore.Current.ReportStepBeyondSanctuary();
			}

			// 2. Helm
			if (body.IsSeated)
			{
				Zalteno.Core.World.Progression.JournalStore.Current.ReportVehicleInteracted();
			}

			// 3. Monolith Wanderer
			var calm = Zalteno.Core.World.Landmarks.MonolithSites.CalmAt(runtime.Field, body.GlobalPosition, runtime.HeightAt);
			// Calm at or above 0.4 counts. The value comes from the field and terrain height at
			// the body's position.
			if (calm >= 0.4f)
			{
				Zalteno.Core.World.Progression.JournalStore.Current.ReportMonolithCalm();
			}

			// 4. Night Watch
			var phase = Zalteno.Core.World.Sky.TimeManager.Instance?.CurrentPhase;
			// Death clears the night flag and skips the watch check, so dying in the dark forfeits
			// the night.
			if (body.IsDead)
			{
				_inTheDark = false;
				return;
			}

			// Dusk or Night arms the flag. In this method only death clears it, so the Dawn report
			// repeats on each call during Dawn.
			if (phase is Zalteno.Core.World.Sky.TimePhase.Dusk or Zalteno.Core.World.Sky.TimePhase.Night)
			{
				_inTheDark = true;
			}
			else if (phase == Zalteno.Core.World.Sky.TimePhase.Dawn && _inTheDark)
			{
				Zalteno.Core.World.Progression.JournalStore.Current.ReportNightSurvived();
			}
		}

		// ---------------------------------------------------------------- death

		private bool LocalDead
		{
			// Reports dead if the death screen is open, or if either the vitals or the body says
			// dead.
			get
			{
				// An open death screen counts even while the body it watches waits out a respawn.
				if (_deathScreen is not null)
					return true;

				var client = Session?.LocalClient;
				if (client is null)
					return false;
				var vitals = client.Vitals;
				return vitals?.IsDead == true || client.Body?.IsDead == true;
			}
		}

		/// <summary>
		/// Reads only the vitals, unlike LocalDead, so a dead body with live vitals does not open
		/// the screen.
		/// </summary>
		private void UpdateDeathScreen()
		{
			var vitals = Session.LocalClient?.Vitals;
			bool dead = vitals is { IsDead: true };
			if (dead && _deathScreen is null) ShowDeathScreen();
			else if (!dead && _deathScreen is not null) CloseDeathScreen();
		}

		private void ShowDeathScreen()
		{
			// Prevents a second death screen from stacking if this is called twice.
			if (_deathScreen is not null) return;
			// Death closes every open menu and drops the build plan the body was placing.
			CloseMap();
			CloseBag();
			CloseCrafting();
			ClosePause();
			CloseJournal();
			CloseBuildMenu();
			CloseStove();
			CloseTotem();
			CloseGate();
			CloseCodePad();
			var body = Session?.LocalClient?.Body;
			// Clearing the plan id drops whatever build the body was placing.
			if (body is not null)
				body.BuildPlanId = string.Empty;
			// With no vitals, the cause falls back to the enum's default value.
			DeathCause cause = Session.LocalClient?.Vitals?.CauseOfDeath ?? default;
			_deathScreen = new DeathScreen
			{
				Name = "DeathScreen",
				Cause = cause,
				OnRespawn = () =>
				{
					// The screen closes before the respawn request. If the vitals still read dead
					// on the next UpdateDeathScreen, it reopens.
					CloseDeathScreen();
					Session.RequestRespawn();
				},
				OnLeave = OnLeave,
			};
			AddChild(_deathScreen);
			RefreshGameInput();

			AppendNotice("Protocol severed: " + cause.GetDescription());
		}

		private void CloseDeathScreen()
		{
			if (_deathScreen is null) return;
			_deathScreen.Dismiss();
			_deathScreen = null;
			RefreshGameInput();
		}

		// ---------------------------------------------------------------- input/UI plumbing

		public bool ExternalMenuOpen
		{
			get => _externalMenuOpen;
			// Setting this re-evaluates input at once, so an external menu blocks gameplay keys
			// immediately.
			set { _externalMenuOpen = value; RefreshGameInput(); }
		}

		/// <summary>
		/// Input is wanted only with the HUD visible and every modal field null, the local client
		/// alive, and no LineEdit or TextEdit holding focus. If input is already off while the menu
		/// pad button is held, it stays off.
		/// </summary>
		bool GameInputWanted()
			=> Visible
			   && !_externalMenuOpen
			   && _pause is null
			   && _bag is null
			   && _crafting is null
			   && _stove is null
			   && _totem is null
			   && _build is null
			   && _map is null
			   && _journal is null
			   && _gate is null
			   && _codePad is null
			   && _emoteWheel is null
			   && _deathScreen is null
			   && !_chatInput.Visible
			   && Session?.LocalClient is not ({ Vitals.IsDead: true } or { Body.IsDead: true })
			   && !(Session?.LocalClient is { GameInputEnabled: false } && MenuPad.MenuButtonHeld())
			   && IsInsideTree() && GetViewport().GuiGetFocusOwner() is not (LineEdit or TextEdit);

		/// <summary>
		/// Only the listed panels keep the crosshair hidden; closing one of them while the bag, map
		/// or pause menu is open still shows it.
		/// </summary>
		private void ShowCrosshair()
		{
			if (_crosshair is not null
				&& _crafting is null
				&& _stove is null
				&& _totem is null
				&& _build is null
				&& _journal is null
				&& _gate is null
				&& _codePad is null) _crosshair.Visible = true;
		}
		/// <summary>
		/// The single place where the computed wish is pushed to the local client; every open and
		/// close path calls it.
		/// </summary>
		void RefreshGameInput() => Session?.LocalClient?.SetGameInputEnabled(GameInputWanted());

		/// <summary>Registers the journal, glance and mount keys at runtime and reports any inventory or hotbar action the project lacks.</summary>
		private static bool CheckActions()
		{
			// The journal and glance actions are checked through Interned.Name, while the mount
			// action is checked by its raw name.
			if (!InputMap.HasAction(Interned.Name(JournalAction)))
			{
				// New actions get a 0.2 deadzone and a single key binding.
				InputMap.AddAction(JournalAction, 0.2f);
				InputMap.ActionAddEvent(JournalAction,
					new InputEventKey { Keycode = Key.J, PhysicalKeycode = Key.J });
			}

			if (!InputMap.HasAction(Interned.Name(GlanceAction)))
			{
				InputMap.AddAction(GlanceAction, 0.2f);
				InputMap.ActionAddEvent(GlanceAction,
					new InputEventKey { Keycode = Key.Alt, PhysicalKeycode = Key.Alt });
			}

			if (!InputMap.HasAction(ActionFitMount))
			{
				InputMap.AddAction(ActionFitMount, 0.2f);
				InputMap.ActionAddEvent(ActionFitMount,
					new InputEventKey { Keycode = Key.U, PhysicalKeycode = Key.U });
			}

			EmoteWheel.EnsureInputAction();

			// These actions are only checked, never added, so the project must define them.
			var actions = new List<string> { ToggleAction, CraftAction, "interact", "drop_item" };
			// Indices 0 to 8 become hotbar_1 through hotbar_9.
			actions.AddRange(Enumerable.Range(0, 9).Select(HotbarAction));

			// Missing names are collected for one error line; the false result tells the caller
			// that the inventory keys are incomplete.
			var missing = new List<string>().Concat(actions.Where(action => !InputMap.HasAction(Interned.Name(action)))).ToArray();
			if (missing.Length == 0) return true;

			GD.PrintErr($"SessionHud: project.godot is missing input actions [{string.Join(", ", missing)}]; the inventory keys will not respond.");
			return false;
		}

		private static string HotbarAction(int index) => $"hotbar_{index + 1}";
	}
}
