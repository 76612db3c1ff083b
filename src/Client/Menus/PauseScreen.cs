/*
 * A pause menu that sits over a running session. It builds a left command rail (resume, settings,
 * optional credits, leave, invite details) and a content panel of network, realm, roster, team and
 * per-character statistics. BuildScreen creates the value labels once, and RefreshTelemetry later
 * rewrites their text; it runs once from _Ready and then from _Process on a timer. Roster rows and
 * the team picker are costlier to rebuild, so they are redrawn only on an immediate refresh. A
 * refresh is immediate when an event from the session, team field or skill field has set the dirty
 * flag, or when the timer has run long. Subscriptions made in _Ready are removed in _ExitTree.
 */
using System;
using Godot;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Client.Stats;
using Zalteno.Core.Stats;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Pause over the live world; every number is real or omitted. Reads like mission read-out
/// rather than a form: an amber command rail, telemetry panels in the body.
/// </summary>
public sealed partial class PauseScreen : MenuScreen, IPadScreen
{
	protected override float BackdropAlpha => 0.22f;
	protected override float BackdropBlurLod => 1.75f;

	/// <summary>
	/// Value labels and containers are created in BuildScreen and stay null when it returns early
	/// for a missing session, so every later write checks them for null first.
	/// </summary>
	private Button _resume;
	private Label _endpointLabel;
	private Label _pingLabel;
	private Label _realmLabel;
	private Label _fpsLabel;
	private Label _rosterSectionLabel;
	private VBoxContainer _playersContainer;
	private VBoxContainer _teamPickerContainer;

	private Label _distTotalLabel;
	private Label _distFootLabel;
	private Label _distVehLabel;
	private Label _playTimeLabel;
	private Label _killsLabel;
	private Label _treesLabel;
	private Label _oresLabel;
	private Label _craftedLabel;

	public Control PadFocus() => _resume;

	/// <summary>
	/// Seconds since the last telemetry refresh; reset to zero on every refresh.
	/// </summary>
	private float _refreshTimer;
	/// <summary>
	/// Set by roster-change events and cleared by the next _Process, so several events in one frame
	/// collapse into a single roster rebuild.
	/// </summary>
	private bool _rosterDirty = false;

	public required Action OnResume { get; init; }
	public required Action OnSettings { get; init; }
	public Action OnCredits { get; init; }
	public required Action OnLeave { get; init; }

	public override void _Ready()
	{
		base._Ready();
		var session = GameSession.Current;
		if (session != null)
		{
			// The same handler is hooked to all three sources because a join, a team change or a
			// skill update each changes what the roster rows show.
			session.RosterChanged += OnRosterChanged;
		}

		var teamField = TeamField.Current;
		if (teamField != null)
		{
			teamField.RosterChanged += OnRosterChanged;
		}

		var skillField = Zalteno.Core.Stats.Skills.SkillField.Current;
		if (skillField != null)
		{
			skillField.OthersChanged += OnRosterChanged;
		}

		// Draws the roster right away so the first frame of the menu is not empty while waiting
		// for the timer.
		RefreshTelemetry(immediateRoster: true);
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		// The events are unhooked through the same static Current instances so those sources stop
		// holding and calling a screen that has left the tree.
		var session = GameSession.Current;
		if (session != null)
		{
			session.RosterChanged -= OnRosterChanged;
		}

		var teamField = TeamField.Current;
		if (teamField != null)
		{
			teamField.RosterChanged -= OnRosterChanged;
		}

		var skillField = Zalteno.Core.Stats.Skills.SkillField.Current;
		if (skillField != null)
		{
			skillField.OthersChanged -= OnRosterChanged;
		}

		SetProcess(false);
	}

	public override void _Process(double delta)
	{
		base._Process(delta);
		_refreshTimer += (float)delta;
		// Text values refresh every 0.75 s. The 1.5 s branch needs one frame's delta to carry the
		// timer from under 0.75 to 1.5 or more, for example a 0.8 s stall starting at 0.7.
		// Otherwise roster rebuilds come only from the dirty flag.
		if (_rosterDirty || _refreshTimer >= 0.75f)
		{
			bool immediateRoster = _rosterDirty || (_refreshTimer >= 1.50f);
			_refreshTimer = 0f;
			_rosterDirty = false;
			RefreshTelemetry(immediateRoster);
		}
	}

	private void OnRosterChanged()
	{
		// Only marks the roster; the rebuild waits for the next _Process so it happens on the main
		// frame loop.
		_rosterDirty = true;
	}

	protected override void BuildScreen()
	{
		var rail = BuildRail("GAME MENU", "SESSION ACTIVE // REALTIME SIMULATION", 38);

		// Current section (Expedition) is highlighted as active.
		var expDesc = new MenuActionButton("EXPEDITION", "Telemetry, roster & operative stats", () => { });
		// The Expedition entry marks the page already shown, so its press callback is empty.
		expDesc.SetActive(true);
		rail.AddChild(expDesc);

		var settingsBtn = new MenuActionButton("SETTINGS", "Display, audio & controls", OnSettings);
		rail.AddChild(settingsBtn);

		if (OnCredits != null)
		{
			rail.AddChild(new MenuActionButton("CREDITS", "Who made it, and licences", OnCredits));
		}

		// Expand-fill spacer that pushes the footer to the bottom of the rail.
		rail.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

		// Rail bottom: session server info and primary action commands.
		var footer = new VBoxContainer();
		footer.AddThemeConstantOverride("separation", 8);
		rail.AddChild(footer);

		// Without a listing the invite box is skipped entirely, and the footer holds only Resume
		// and Leave.
		var listing = GameSession.Current?.Listing;

		if (listing != null)
		{
			var inviteBox = new VBoxContainer();
			inviteBox.AddThemeConstantOverride("separation", 2);
			// A public listing shows its invite code; otherwise the session is described as LAN
			// only.
			inviteBox.AddChild(UiKit.Text(listing.Public ? $"INVITE CODE  {listing.InviteCode}" : "LAN ONLY — not on the public browser", UiKit.Gold, 13));
			if (GameSession.Current.PasswordRequired)
			{
				inviteBox.AddChild(UiKit.Text("Password protected", UiKit.Dim, 11));
			}
			inviteBox.AddChild(UiKit.Gap(4));
			footer.AddChild(inviteBox);
		}

		// Kept in a field because PadFocus hands this button to gamepad navigation as the initial
		// focus.
		_resume = UiKit.AmberAction("RESUME", OnResume);
		footer.AddChild(_resume);

		var leave = UiKit.Action("Leave Session", OnLeave);
		footer.AddChild(leave);

		var panel = BuildContentPanel(out var heading, out var detail);

		// Heading refers to mission expedition readout.
		heading.Text = "EXPEDITION";
		detail.Text = "Active survivors in this world, connection status, and operative biometrics.";

		var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		col.AddThemeConstantOverride("separation", 8);
		panel.AddChild(col);

		var session = GameSession.Current;
		// With no session, only a notice is added and no telemetry labels exist, so
		// RefreshTelemetry has nothing to write.
		if (session == null)
		{
			col.AddChild(UiKit.Text("No active session detected.", UiKit.Dim, 14));
			return;
		}

		Section(col, "NETWORK & REALM TELEMETRY");
		_endpointLabel = ValueLabel("—");
		col.AddChild(UiKit.GlassRow("Connection Endpoint", _endpointLabel, 260));

		_pingLabel = ValueLabel("Calculating...", UiKit.Gold);
		col.AddChild(UiKit.GlassRow("Network Latency", _pingLabel, 260));

		var name = string.IsNullOrEmpty(session.SessionName) ? "Expedition" : session.SessionName;
		// An unknown preset id falls back to showing the raw id instead of a title.
		string worldLabel = WorldPreset.TryResolve(session.WorldPresetId, out var preset)
			? preset.Title
			: session.WorldPresetId;
		// Same text format as the refresh in RefreshTelemetry; the two must change together or the
		// label will jump on the first refresh.
		_realmLabel = ValueLabel($"{name}  //  {worldLabel} • Cycle {session.Cycle} • Seed {session.WorldSeed}");
		col.AddChild(UiKit.GlassRow("Expedition Realm", _realmLabel, 260));

		_fpsLabel = ValueLabel($"{Engine.GetFramesPerSecond()} FPS  •  Realtime Simulation");
		col.AddChild(UiKit.GlassRow("Simulation Performance", _fpsLabel, 260));

		// The returned label is kept so RefreshTelemetry can append live player and bot counts to
		// the heading.
		_rosterSectionLabel = Section(col, "CONNECTED OPERATIVES");
		_playersContainer = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_playersContainer.AddThemeConstantOverride("separation", 6);
		col.AddChild(_playersContainer);

		_teamPickerContainer = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_teamPickerContainer.AddThemeConstantOverride("separation", 6);
		col.AddChild(_teamPickerContainer);

		Section(col, "OPERATIVE BIOMETRIC DOSSIER");
		_distTotalLabel = ValueLabel("—", UiKit.Gold);
		col.AddChild(UiKit.GlassRow("Total Distance Traveled", _distTotalLabel, 260));

		_distFootLabel = ValueLabel("—");
		col.AddChild(UiKit.GlassRow("On-Foot Traversal (Total)", _distFootLabel, 260));

		_distVehLabel = ValueLabel("—");
		col.AddChild(UiKit.GlassRow("Motorized Operations", _distVehLabel, 260));

		_playTimeLabel = ValueLabel("—");
		col.AddChild(UiKit.GlassRow("Active Field Service Time", _playTimeLabel, 260));

		_killsLabel = ValueLabel("—", UiKit.Gold);
		col.AddChild(UiKit.GlassRow("Hostiles Neutralized", _killsLabel, 260));

		_treesLabel = ValueLabel("—");
		col.AddChild(UiKit.GlassRow("Timber Resources Chopped", _treesLabel, 260));

		_oresLabel = ValueLabel("—");
		col.AddChild(UiKit.GlassRow("Mineral Deposits Mined", _oresLabel, 260));

		_craftedLabel = ValueLabel("—");
		col.AddChild(UiKit.GlassRow("Equipment Fabricated", _craftedLabel, 260));
	}

	// Section divider — an amber eyebrow label sitting above the panel.
	private static Label Section(VBoxContainer col, string title)
	{
		var l = UiKit.Text(title, UiKit.Gold, 12);
		l.AutowrapMode = TextServer.AutowrapMode.Off;
		var wrap = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		// The first child of the column gets no top margin and later sections get 10, so a heading
		// at the top of the panel sits flush.
		wrap.AddThemeConstantOverride("margin_top", col.GetChildCount() == 0 ? 0 : 10);
		wrap.AddChild(l);
		col.AddChild(wrap);
		return l;
	}

	// Right-aligned value cell of a metric row.
	private static Label ValueLabel(string text, Color? color = null)
	{
		var l = new Label
		{
			Text = text,
			AutowrapMode = TextServer.AutowrapMode.Off,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		// Values default to the normal ink colour when no accent is passed.
		l.AddThemeColorOverride("font_color", color ?? UiKit.Ink);
		l.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
		return l;
	}

	private void RefreshTelemetry(bool immediateRoster = false)
	{
		var session = GameSession.Current;
		if (session == null) return;
		var net = NetworkService.Instance;

		// Connection endpoint
		if (_endpointLabel != null)
		{
			// The host shows either local-only mode or its listen port. A client shows a server
			// label built from the session name, remote address and port, with "the host" as the
			// fallback wording.
			string endpoint = session.IsAuthority
				? (net.LocalOnly ? "Local only (no port; nobody can join)" : $"Listen Host (Port {net.Port})")
				: ServerLabel.For(session.SessionName, net.RemoteAddress, net.Port, "the host");
			_endpointLabel.Text = endpoint;
		}

		// Network latency
		if (_pingLabel != null)
		{
			if (session.IsAuthority)
			{
				_pingLabel.Text = "0 ms (Host authority)";
				_pingLabel.AddThemeColorOverride("font_color", UiKit.Gold);
			}
			else
			{
				// A client measures only its link to peer 1, which the roster code treats as the
				// host; a negative result means no measurement yet.
				int ping = net.PingTo(1);
				if (ping < 0)
				{
					_pingLabel.Text = "Synchronizing...";
					_pingLabel.AddThemeColorOverride("font_color", UiKit.Dim);
				}
				else
				{
					_pingLabel.Text = $"{ping} ms round-trip";
					// Colour bands: under 80 ms is gold, 80 to 159 ms is ink, 160 ms and up is the
					// bad colour. For example, 120 ms shows in ink.
					Color pingColor = (ping < 80) ? UiKit.Gold : ((ping < 160) ? UiKit.Ink : UiKit.Bad);
					_pingLabel.AddThemeColorOverride("font_color", pingColor);
				}
			}
		}

		// FPS
		if (_fpsLabel != null)
		{
			_fpsLabel.Text = $"{Engine.GetFramesPerSecond()} FPS  •  Realtime Simulation";
		}

		// Expedition Realm name & World / Cycle / Seed
		if (_realmLabel != null)
		{
			var name = string.IsNullOrEmpty(session.SessionName) ? "Expedition" : session.SessionName;
			string worldLabel = WorldPreset.TryResolve(session.WorldPresetId, out var preset)
				? preset.Title
				: session.WorldPresetId;
			_realmLabel.Text = $"{name}  //  {worldLabel} • Cycle {session.Cycle} • Seed {session.WorldSeed}";
		}

		// Roster counts & section header (peers + bots)
		int peerCount = 0;
		int botCount = 0;
		// Negative body keys are bots and the rest are peers. Keys {1, 5, -2} with MaxPlayers 8
		// give the heading "(2 / 8 • 1 BOT)".
		foreach (var peerId in session.Bodies.Keys)
		{
			if (peerId < 0) botCount++;
			else peerCount++;
		}
		if (_rosterSectionLabel != null)
		{
			_rosterSectionLabel.Text = botCount > 0
				? $"CONNECTED OPERATIVES ({peerCount} / {session.MaxPlayers}  •  {botCount} {(botCount == 1 ? "BOT" : "BOTS")})"
				: $"CONNECTED OPERATIVES ({peerCount} / {session.MaxPlayers})";
		}

		// Rebuild roster & team picker rows
		if (immediateRoster && _playersContainer != null)
		{
			// Both lists rebuild together because a team change affects the badges in the roster
			// and the disabled button in the picker.
			PopulateRoster(session);
			PopulateTeamPicker(session);
		}

		// Update Operative Biometric Dossier
		UpdateDossierStats();
	}

	private void PopulateRoster(GameSession session)
	{
		if (_playersContainer == null) return;

		// QueueFree defers deletion to the end of the frame, so the old rows remain children
		// briefly while new rows are appended after them.
		foreach (Node child in _playersContainer.GetChildren())
		{
			child.QueueFree();
		}

		if (session.Bodies.Count == 0)
		{
			_playersContainer.AddChild(UiKit.Text("No active operative bodies detected in world.", UiKit.Dim, 14));
			return;
		}

		var net = NetworkService.Instance;
		var localPlayer = session.LocalClient?.Body;
		// Null when there is no local body. Distance is then never computed, and every row keeps
		// the "Local" text.
		Vector3? localPos = localPlayer?.GlobalPosition;
		var teamField = TeamField.Current;
		var skillField = Zalteno.Core.Stats.Skills.SkillField.Current; // Gets other peers' dynamic skill dictionaries
		var skillBook = Zalteno.Core.Stats.Skills.SkillBook.Current;   // Gets local operative's live skill array

		// Without a team field the default rules apply. Team badges appear only when the rules are
		// PvP or have more than one team; otherwise team 0 is passed and no badge is drawn.
		var rules = teamField?.Rules ?? SessionRules.Default;
		bool teamsMatter = rules.IsPvP || rules.Teams > 1;
		long localPeerId = net.LocalPeerId;

		foreach (var kvp in session.Bodies)
		{
			long peerId = kvp.Key;
			var body = kvp.Value;

			bool isLocal = peerId == localPeerId;
			bool isHost  = peerId == 1;
			bool isBot   = peerId < 0;   // negative ids are server bodies

			// Extract display name from body node (shared helper).
			string displayName = GameSession.DisplayNameOf(body);

			var playerCtrl = body as PlayerController;
			string bodyType = playerCtrl?.Body.ToString() ?? "Operative";

			// Extract health stats from the body's PlayerVitals component node
			var vitals = playerCtrl?.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
			// A body without a vitals node reads as 100/100, so it is never shown as downed.
			float health = vitals?.CurrentHealth ?? 100f;
			float maxHealth = vitals?.MaxHealth ?? 100f;
			bool isDowned = health <= 0;

			// Distance formatting
			string distanceText = "Local";
			// Distance is only measured for other bodies that are PlayerControllers; anything else
			// keeps the "Local" text.
			if (!isLocal && localPos.HasValue && playerCtrl != null)
			{
				float distMeters = playerCtrl.GlobalPosition.DistanceTo(localPos.Value);
				distanceText = DistanceText.Format(distMeters) + " away";
			}

			// Latency formatting
			string latencyText;
			// The host can ping every peer. A client only measures its own link to peer 1, so it
			// shows "Host" for peer 1 and "Linked" for other remote peers. Bots always read "Bot".
			if (isBot)
			{
				latencyText = "Bot";
			}
			else if (session.IsAuthority)
			{
				if (isLocal)
				{
					latencyText = "Host";
				}
				else
				{
					int ping = net.PingTo(peerId);
					latencyText = (ping < 0) ? "? ms" : $"{ping} ms";
				}
			}
			else
			{
				if (isLocal)
				{
					int ping = net.PingTo(1);
					latencyText = (ping < 0) ? "? ms" : $"{ping} ms";
				}
				else if (isHost)
				{
					latencyText = "Host";
				}
				else
				{
					latencyText = "Linked";
				}
			}

			// Team / level / tooltip from the arena's real state.
			int team = teamField?.TeamOf(peerId) ?? 0;
			// Without a team field only the local row counts as same team, so no one else gets a
			// skill tooltip.
			bool sameTeam = isLocal || (teamField != null && teamField.SameTeam(localPeerId, peerId));
			int level = 0;
			SkillSet peerSkills = null;
			// Level is shown for every operative, but skill details go into the tooltip only for
			// same-team peers, plus the local player from its live skill book.
			if (isLocal)
			{
				// Local player reads the live skill component.
				level = skillBook?.Skills.MainLevel() ?? 0;
				peerSkills = skillBook?.Skills;
			}
			else if (skillField != null && skillField.Others.TryGetValue(peerId, out var famSkills))
			{
				level = famSkills.MainLevel;
				if (sameTeam) peerSkills = famSkills.Skills;
			}
			string tooltip = sameTeam ? FormatRosterTooltip(peerSkills) : string.Empty;

			var row = BuildPlayerRow(displayName, isLocal, isHost, bodyType, health, maxHealth, isDowned, distanceText, latencyText,
				teamsMatter ? team : 0, level, tooltip, session.IsAway(peerId), isBot);
			_playersContainer.AddChild(row);
		}
	}

	private void PopulateTeamPicker(GameSession session)
	{
		if (_teamPickerContainer == null) return;

		foreach (Node child in _teamPickerContainer.GetChildren())
		{
			child.QueueFree();
		}

		var field = TeamField.Current;
		// With no team field or one team, the container is hidden after its old children are
		// queued for removal, so no stale buttons remain.
		if (field == null || field.Rules.Teams <= 1)
		{
			// A single pool needs no team choice.
			_teamPickerContainer.Visible = false;
			return;
		}
		_teamPickerContainer.Visible = true;

		var rules = field.Rules;
		string consequence = rules.IsPvP ? "other teams can hurt you" : "friendly groups";
		var hint = UiKit.Text(rules.Describe() + ": " + consequence, UiKit.Dim, 13);
		hint.AutowrapMode = TextServer.AutowrapMode.Off;
		_teamPickerContainer.AddChild(hint);

		// Row with buttons for Team 1, Team 2 (team count from server rules).
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 8);
		_teamPickerContainer.AddChild(row);

		long localPeerId = NetworkService.Instance.LocalPeerId;
		int currentTeam = field.TeamOf(localPeerId);

		for (int t = 1; t <= rules.Teams; t++)
		{
			// The copy gives each lambda its own number; a C# for-loop variable is one variable
			// shared by all iterations, so capturing t directly would make every button request
			// the final value of t.
			int teamNum = t;
			var btn = UiKit.Action($"Join Team {teamNum}", () =>
			{
				// TeamField.Current is read when the button is pressed, not when the row is built.
				// The request goes through the field, and the picker redraws only after a roster
				// event marks it dirty.
				TeamField.Current?.RequestTeam(teamNum);
			});
			btn.CustomMinimumSize = new Vector2(130, 34);
			btn.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
			if (currentTeam == teamNum)
			{
				btn.Disabled = true; // Disable join button for their current team
			}
			row.AddChild(btn);
		}
	}

	/// <summary>
	/// Public static pass-through to the shared team palette, used for team badges.
	/// </summary>
	public static Color TeamColor(int team) => TeamColors.Of(team);

	/// <summary>
	/// Returns up to three lines of the highest skills, or an empty string when the set is null,
	/// empty or has no skill with any level or XP.
	/// </summary>
	public static string FormatRosterTooltip(SkillSet skills)
	{
		if (skills == null || skills.Entries.Count == 0) return string.Empty;

		var validEntries = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, SkillProgress>>();
		foreach (var kvp in skills.Entries)
		{
			if (kvp.Value.Level > 0 || kvp.Value.Xp > 0f)
			{
				validEntries.Add(kvp);
			}
		}

		if (validEntries.Count == 0) return string.Empty;

		// Sort descending by continuous skill progress with alphabetical tie-breaker
		int max = SkillDatabase.MaxLevel;
		// Order is by continuous progress at the database maximum level, highest first, with an
		// ordinal key compare for ties. For example, two skills with equal progress keyed "mining"
		// and "combat" list "combat" first.
		validEntries.Sort((a, b) =>
		{
			int primary = b.Value.Continuous(max).CompareTo(a.Value.Continuous(max));
			if (primary == 0)
			{
				return string.Compare(a.Key, b.Key, StringComparison.Ordinal);
			}
			return primary;
		});

		var lines = new System.Collections.Generic.List<string>();
		int limit = Math.Min(3, validEntries.Count);
		for (int i = 0; i < limit; i++)
		{
			var kvp = validEntries[i];
			string key = kvp.Key;
			// A key missing from the skill database is shown as the raw key.
			string displayName = SkillDatabase.Get(key)?.Name ?? key;
			lines.Add($"{displayName} Lv {kvp.Value.Level}");
		}

		return string.Join('\n', lines);
	}

	private static PanelContainer BuildPlayerRow(string name, bool isLocal, bool isHost, string bodyType, float health, float maxHealth, bool isDowned, string distanceText, string latencyText, int team, int level, string tooltip, bool isAway, bool isBot = false)
	{
		var shell = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		// The local player's row uses a more opaque pill (0.35 against 0.22) so it stands out.
		shell.AddThemeStyleboxOverride("panel", UiKit.GlassPill(isLocal ? 0.35f : 0.22f, 4));

		// Player attribute tooltips
		if (!string.IsNullOrEmpty(tooltip))
		{
			shell.TooltipText = tooltip;
		}

		var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Pass };
		margin.AddThemeConstantOverride("margin_left", 14);
		margin.AddThemeConstantOverride("margin_right", 14);
		margin.AddThemeConstantOverride("margin_top", 6);
		margin.AddThemeConstantOverride("margin_bottom", 6);
		shell.AddChild(margin);

		var hbox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
		hbox.AddThemeConstantOverride("separation", 10);
		margin.AddChild(hbox);

		// Health indicator dot
		var healthDot = new ColorRect
		{
			CustomMinimumSize = new Vector2(8, 8),
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
			Color = isDowned ? UiKit.Bad : health < 30f ? UiKit.Gold : new Color(0.35f, 0.85f, 0.45f, 1f),
		};
		hbox.AddChild(healthDot);

		// Name
		var nameLabel = new Label
		{
			Text = name,
			AutowrapMode = TextServer.AutowrapMode.Off,
			VerticalAlignment = VerticalAlignment.Center,
		};
		if (UiKit.FontUiSemiBold != null) nameLabel.AddThemeFontOverride("font", UiKit.FontUiSemiBold);
		nameLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(15));
		nameLabel.AddThemeColorOverride("font_color", UiKit.Ink);
		hbox.AddChild(nameLabel);

		// Local player highlight tag
		if (isLocal)
		{
			// Badges are added in a fixed order: YOU, HOST, BOT, team, AWAY.
			hbox.AddChild(BuildBadge("YOU", UiKit.Gold));
		}
		// Host authority highlight tag
		if (isHost)
		{
			hbox.AddChild(BuildBadge("HOST", UiKit.Dim));
		}
		// Server-driven bot highlight tag
		if (isBot)
		{
			hbox.AddChild(BuildBadge("BOT", new Color(0.42f, 0.78f, 0.92f, 1f)));
		}
		// Team tag
		if (team > 0)
		{
			hbox.AddChild(BuildBadge(Zalteno.Core.Net.SessionRules.TeamName(team), TeamColor(team)));
		}
		// Away tag — standing by, not connected.
		if (isAway)
		{
			hbox.AddChild(BuildBadge("AWAY", UiKit.Dim));
		}

		// Filler
		var filler = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		// Expand-fill spacer that pushes level, body, distance, HP and ping to the right edge of
		// the row.
		hbox.AddChild(filler);

		// Level
		var levelLabel = new Label
		{
			Text = $"Lv {level}",
			AutowrapMode = TextServer.AutowrapMode.Off,
			VerticalAlignment = VerticalAlignment.Center,
			CustomMinimumSize = new Vector2(45, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		levelLabel.AddThemeColorOverride("font_color", isLocal ? UiKit.Gold : UiKit.Ink);
		levelLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
		hbox.AddChild(levelLabel);

		// Body Type
		var bodyLabel = new Label
		{
			Text = bodyType,
			AutowrapMode = TextServer.AutowrapMode.Off,
			VerticalAlignment = VerticalAlignment.Center,
			CustomMinimumSize = new Vector2(100, 0),
		};
		bodyLabel.AddThemeColorOverride("font_color", UiKit.Dim);
		bodyLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
		hbox.AddChild(bodyLabel);

		// Distance
		var distLabel = new Label
		{
			Text = distanceText,
			AutowrapMode = TextServer.AutowrapMode.Off,
			VerticalAlignment = VerticalAlignment.Center,
			CustomMinimumSize = new Vector2(90, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		distLabel.AddThemeColorOverride("font_color", isLocal ? UiKit.Gold : UiKit.Dim);
		distLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
		hbox.AddChild(distLabel);

		// Health Status
		string healthText = isDowned ? "DOWNED" : $"{(int)health}/{(int)maxHealth} HP";
		Color healthColor = isDowned ? UiKit.Bad : ((health < 40f) ? UiKit.Bad : UiKit.Ink);
		var hpLabel = new Label
		{
			Text = healthText,
			AutowrapMode = TextServer.AutowrapMode.Off,
			VerticalAlignment = VerticalAlignment.Center,
			CustomMinimumSize = new Vector2(95, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		hpLabel.AddThemeColorOverride("font_color", healthColor);
		hpLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
		hbox.AddChild(hpLabel);

		// Latency/ping
		var pingLabel = new Label
		{
			Text = latencyText,
			AutowrapMode = TextServer.AutowrapMode.Off,
			VerticalAlignment = VerticalAlignment.Center,
			CustomMinimumSize = new Vector2(65, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		// The host row's latency is dimmed; every other row's latency is shown in gold.
		pingLabel.AddThemeColorOverride("font_color", isHost ? UiKit.Dim : UiKit.Gold);
		pingLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
		hbox.AddChild(pingLabel);

		return shell;
	}

	private static PanelContainer BuildBadge(string text, Color textColor)
	{
		var shell = new PanelContainer();
		shell.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.4f, 3));

		var margin = new MarginContainer();
		margin.AddThemeConstantOverride("margin_left", 6);
		margin.AddThemeConstantOverride("margin_right", 6);
		margin.AddThemeConstantOverride("margin_top", 1);
		margin.AddThemeConstantOverride("margin_bottom", 1);
		shell.AddChild(margin);

		var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.Off };
		l.AddThemeColorOverride("font_color", textColor);
		l.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
		margin.AddChild(l);

		return shell;
	}

	private void UpdateDossierStats()
	{
		// Live tracker stats are preferred. Without them, stored stats are looked up by account id
		// and character id. If neither exists, the dossier labels keep their previous text.
		var stats = CharacterStatsTracker.Current?.Stats;
		if (stats == null)
		{
			var profile = GameSession.Current?.LocalClient?.Character;
			if (profile != null)
			{
				var account = PlayerAccount.Current;
				stats = CharacterStatsStore.Get(account.Id, profile.Id);
			}
		}
		if (stats == null) return;

		// Distance Traveled
		if (_distTotalLabel != null)
		{
			_distTotalLabel.Text = CharacterStatsView.FormatDistance(stats.DistanceTotalMeters);
		}
		if (_distFootLabel != null)
		{
			_distFootLabel.Text = CharacterStatsView.FormatDistance(stats.DistanceFootMeters);
		}
		if (_distVehLabel != null)
		{
			_distVehLabel.Text = CharacterStatsView.FormatDistance(stats.DistanceVehicleTotalMeters);
		}

		// Play Time
		if (_playTimeLabel != null)
		{
			_playTimeLabel.Text = CharacterStatsView.FormatTime(stats.PlayTimeSeconds);
		}

		// Combat & Actions
		if (_killsLabel != null)
		{
			// N0 adds group separators with no decimals using the current culture; 12345 shows as
			// "12,345" under an English culture.
			_killsLabel.Text = $"{stats.CreaturesKilled:N0}";
		}
		if (_treesLabel != null)
		{
			_treesLabel.Text = $"{stats.TreesChopped:N0}";
		}
		if (_oresLabel != null)
		{
			_oresLabel.Text = $"{stats.OreMined:N0}";
		}
		if (_craftedLabel != null)
		{
			_craftedLabel.Text = $"{stats.ItemsCrafted:N0}";
		}
	}
}
