/*
 * Lets the player pick a realm to join in one of three ways: a browser that merges master-server
 * listings with servers heard on the LAN, an invite code, or a typed address. BuildScreen builds
 * the rail and all three panels once, and ShowTab switches which panel is visible. Each frame
 * _Process polls the LAN listener and, while the browser tab is shown, counts down to the next
 * fetch. Refresh stores the fetched list, RebuildRows merges it with LAN servers into keyed rows,
 * and FillTree sorts, filters and renders them, restoring the selection by key. Connect dispatches
 * on the current tab, and each successful path ends in Join, which passes a SessionRequest to
 * OnJoin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client;

/// <summary>
/// Join a realm: the public master-server list, the local network, or a direct address.
/// A left rail holds the controls and a framed content area holds the browser.
/// </summary>
public sealed partial class JoinScreen : MenuScreen
{
	/// <summary>
	/// Left-rail source switch. Rows are sibling nodes (`MenuActionButton`) rather than
	/// an `ItemList`: `ItemList` owns its highlight through the theme with no per-item
	/// amber, which is what made the old screen impossible to align with these pages.
	/// </summary>
	private enum Tab { Browser, Invite, Direct }

	/// <summary>
	/// Seconds between automatic list fetches. Refresh resets _refreshIn to this on every call, so
	/// a manual refresh also pushes back the next automatic one.
	/// </summary>
	private const double AutoRefreshInterval = 20.0;

	/// <summary>
	/// Join calls this with the finished request. The screen only builds the request and does not
	/// start the session itself.
	/// </summary>
	public required Action<SessionRequest> OnJoin { get; init; }
	public required Action OnBack { get; init; }
	protected override float BackdropAlpha => 0f;

	private Tab _tab = Tab.Browser;
	/// <summary>
	/// Both arrays are indexed by (int)Tab, and ShowTab walks _tabPanels.Length while indexing
	/// _tabButtons with the same i. The enum and both arrays must therefore keep three entries in
	/// matching order.
	/// </summary>
	private readonly MenuActionButton[] _tabButtons = new MenuActionButton[3];
	private readonly Control[] _tabPanels = new Control[3];
	private Label _categoryTitle = null!;
	private Label _categoryDescription = null!;

	private Label _status = null!;
	private Button _connect = null!;
	private LineEdit _address = null!, _port = null!, _invite = null!, _password = null!, _search = null!;
	private Tree _tree = null!;

	private LanListener? _lan;
	/// <summary>
	/// The master server's last successful answer. Kept when a fetch fails, so the
	/// list does not blank.
	/// </summary>
	private List<ListedServer> _listed = new();
	/// <summary>
	/// Rebuilt from scratch by RebuildRows. Keys are "ms:" plus the listing id, or "lan:host:port",
	/// so the same server gets the same key after every refresh.
	/// </summary>
	private readonly Dictionary<string, Row> _rows = new();
	/// <summary>
	/// Outlives rebuilds so FillTree can reselect the same server. FillTree clears it when that row
	/// is filtered out, missing or incompatible.
	/// </summary>
	private string? _selectedKey;
	private double _refreshIn;
	/// <summary>
	/// True from the start of a fetch until it returns. A Refresh call during that time only resets
	/// the timer.
	/// </summary>
	private bool _fetching;
	/// <summary>
	/// Set during master-server lookups. It blocks Connect and stops FillTree from overwriting the
	/// lookup message with a server count.
	/// </summary>
	private bool _busy;
	private string _listError = string.Empty;

	protected override void BuildScreen()
	{
		// Both the rail heading and Join's LocalCharacter need a selected character, so building
		// without one fails immediately.
		CharacterProfile hero = CharacterStore.Selected
			?? throw new InvalidOperationException("JoinScreen needs a selected character.");

		// ---- left rail ------------------------------------------------------------
		VBoxContainer rail = BuildRail("JOIN REALM", "NEURAL GATEWAY // CONNECTING AS " + hero.Name.ToUpperInvariant());

		// Three source entry points, an uplink-grade action at the foot.
		_tabButtons[(int)Tab.Browser] = new MenuActionButton("SERVER BROWSER", "Public and LAN servers",
			() => ShowTab(Tab.Browser));
		_tabButtons[(int)Tab.Invite] = new MenuActionButton("INVITE CODE", "Join a friend by their code",
			() => ShowTab(Tab.Invite));
		_tabButtons[(int)Tab.Direct] = new MenuActionButton("DIRECT CONNECT", "Type an address and port",
			() => ShowTab(Tab.Direct));
		foreach (MenuActionButton button in _tabButtons) rail.AddChild(button);

		// Expanding spacer that pushes the connect and back actions to the foot of the rail.
		rail.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

		VBoxContainer actions = new();
		actions.AddThemeConstantOverride("separation", 8);
		rail.AddChild(actions);
		_connect = UiKit.AmberAction("CONNECT TO REALM", Connect);
		actions.AddChild(_connect);
		actions.AddChild(UiKit.Action("Back", OnBack));

		// ---- content --------------------------------------------------------------
		Godot.MarginContainer body = BuildContentPanel(out _categoryTitle, out _categoryDescription);

		VBoxContainer content = new();
		content.AddThemeConstantOverride("separation", 12);
		content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		body.AddChild(content);

		_tabPanels[(int)Tab.Browser] = BuildBrowserPanel();
		_tabPanels[(int)Tab.Invite] = BuildInvitePanel();
		_tabPanels[(int)Tab.Direct] = BuildDirectPanel();
		foreach (Control panel in _tabPanels) content.AddChild(panel);

		_password = UiKit.Field("Only if the server has one", string.Empty, 64);
		_password.Secret = true;
		// Enter in the password field connects through whichever tab is active, because Connect
		// dispatches on _tab.
		_password.TextSubmitted += _ => Connect();
		content.AddChild(UiKit.GlassRow("Server Password", _password));

		_status = UiKit.Text(string.Empty, UiKit.Dim, 12);
		_status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		content.AddChild(_status);

		content.AddChild(UiKit.Text($"Connecting as {hero.Name}  //  {hero.Body}", UiKit.Dim, 12));

		// Created here and disposed in _ExitTree. Until it exists, RebuildRows and ConnectByInvite
		// treat the LAN as empty.
		_lan = new LanListener();
		// No slide on first build.
		ShowTab(Tab.Browser, animate: false);
	}

	public override void _ExitTree()
	{
		// Nulling the field makes _Process and RebuildRows stop using the disposed listener.
		_lan?.Dispose();
		_lan = null;
		base._ExitTree();
	}

	public override void _Process(double delta)
	{
		// A true result from Poll triggers a rebuild on any tab, so LAN rows stay current even
		// while another panel is shown.
		if (_lan is not null && _lan.Poll()) RebuildRows();

		// On the invite and direct tabs the countdown is frozen, and showing the browser again
		// refreshes straight away through ShowTab.
		if (_tab != Tab.Browser) return;
		_refreshIn -= delta;
		if (_refreshIn <= 0) Refresh();
	}

	// ------------------------------------------------------------------ panels

	/// <summary>Server browser: search, a refresh button, and the list.</summary>
	private Control BuildBrowserPanel()
	{
		VBoxContainer box = new();
		box.AddThemeConstantOverride("separation", 10);

		HBoxContainer bar = new();
		bar.AddThemeConstantOverride("separation", 10);
		_search = UiKit.Field("Search by name, region or code", string.Empty, 64);
		_search.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		// Each keystroke rebuilds the rows and the tree; FillTree applies the filter.
		_search.TextChanged += _ => RebuildRows();
		bar.AddChild(_search);
		Button refresh = UiKit.Action("Refresh", Refresh);
		refresh.CustomMinimumSize = new Vector2(130, 0);
		bar.AddChild(refresh);
		box.AddChild(bar);

		// Columns are name, players, location and invite code. Only the name column expands; the
		// others get fixed minimum widths below (130 for location, 100 otherwise).
		_tree = new Tree
		{
			Columns = 4,
			HideRoot = true,
			ColumnTitlesVisible = true,
			SelectMode = Tree.SelectModeEnum.Row,
			CustomMinimumSize = new Vector2(0, 300),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		_tree.SetColumnTitle(0, "SERVER");
		_tree.SetColumnTitle(1, "PLAYERS");
		_tree.SetColumnTitle(2, "WHERE");
		_tree.SetColumnTitle(3, "CODE");
		_tree.SetColumnExpand(0, true);
		for (int i = 1; i < 4; i++)
		{
			_tree.SetColumnExpand(i, false);
			_tree.SetColumnCustomMinimumWidth(i, i == 2 ? 130 : 100);
		}
		_tree.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.32f));
		_tree.AddThemeColorOverride("font_color", UiKit.Ink);
		_tree.AddThemeColorOverride("font_selected_color", UiKit.Gold);
		_tree.AddThemeColorOverride("title_button_color", UiKit.Gold);
		_tree.AddThemeStyleboxOverride("title_button_normal", new StyleBoxEmpty());
		_tree.AddThemeStyleboxOverride("title_button_hover", new StyleBoxEmpty());
		_tree.AddThemeStyleboxOverride("title_button_pressed", new StyleBoxEmpty());
		if (UiKit.FontConsole is not null) _tree.AddThemeFontOverride("title_button_font", UiKit.FontConsole);
		_tree.ItemSelected += OnRowSelected;
		// Activating a row connects using _selectedKey, which ItemSelected has already set for
		// that row.
		_tree.ItemActivated += Connect;
		box.AddChild(_tree);

		return box;
	}

	private Control BuildInvitePanel()
	{
		VBoxContainer box = new();
		box.AddThemeConstantOverride("separation", 10);
		// The placeholder shows the dashed format. ConnectByInvite normalises whatever is typed
		// before looking it up.
		_invite = UiKit.Field("K7M-2QP", string.Empty, 9);
		_invite.TextSubmitted += _ => Connect();
		box.AddChild(UiKit.GlassRow("Invite Code", _invite));
		box.AddChild(Briefing("JOINING BY CODE", "Every listed server has a six-character invite code — a dedicated server prints it on its console, a hosted world shows it in the pause menu. The code finds the server wherever it is, without anyone having to share an IP address."));
		return box;
	}

	private Control BuildDirectPanel()
	{
		VBoxContainer box = new();
		box.AddThemeConstantOverride("separation", 10);
		// Pre-filled with the address that ConnectDirect saved on the last direct connect.
		_address = UiKit.Field("Address", GameSettings.LastJoinAddress);
		_port = UiKit.Field("Port", GameSettings.HostPort.ToString(), 5);
		_address.TextSubmitted += _ => Connect();
		_port.TextSubmitted += _ => Connect();
		box.AddChild(UiKit.GlassRow("Host Address", _address));
		box.AddChild(UiKit.GlassRow("Target Port", _port));
		box.AddChild(Briefing("DIRECT CONNECTION", "• Same network: the host machine's LAN address (e.g. 192.168.1.100).\n" + $"• Over the internet: the host's public address, with UDP port {27015} "
			   + "(or theirs) forwarded to it.\n• host:port in the address box works too."));
		return box;
	}

	private static Control Briefing(string title, string text)
	{
		// Instruction text ON glass — it sits between form fields the player fills in,
		// so it reads as guidance, not as a piece of the navigation panel.
		PanelContainer panel = new();
		panel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.28f));

		VBoxContainer box = new();
		box.AddThemeConstantOverride("separation", 6);
		panel.AddChild(box);

		Label head = new()
		{
			Text = title,
		};
		if (UiKit.FontConsole is not null) head.AddThemeFontOverride("font", UiKit.FontConsole);
		head.AddThemeFontSizeOverride("font_size", 11);
		head.AddThemeColorOverride("font_color", UiKit.Gold);
		box.AddChild(head);

		Label body = UiKit.Text(text, UiKit.Dim, 12);
		body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		box.AddChild(body);
		return panel;
	}

	private void ShowTab(Tab tab, bool animate = true)
	{
		_tab = tab;
		for (int i = 0; i < _tabPanels.Length; i++)
		{
			// Hidden panels keep their field contents, so switching tabs loses nothing that was
			// typed.
			_tabPanels[i].Visible = i == (int)tab;
			_tabButtons[i].SetActive(i == (int)tab, animate);
		}
		(_categoryTitle.Text, _categoryDescription.Text) = tab switch
		{
			Tab.Browser => ("SERVER BROWSER", "PUBLIC LIST AND LOCAL NETWORK"),
			Tab.Invite => ("INVITE CODE", "JOIN A LISTED SERVER BY ITS CODE"),
			_ => ("DIRECT IP GATEWAY", "ENTER TARGET HOST TELEMETRY COORDINATES"),
		};
		// Clears any message left by the previous tab. On the browser tab, Refresh replaces it at
		// once with the fetching message.
		SetStatus(string.Empty);
		if (tab == Tab.Browser) Refresh();
	}

	// ------------------------------------------------------------------ server list

	private async void Refresh()
	{
		// Reset even when a fetch is already running, so repeated calls cannot start a second
		// request.
		_refreshIn = AutoRefreshInterval;
		if (_fetching) return;
		_fetching = true;
		SetStatus("Fetching the server list…");
		var (servers, error) = await MasterServer.FetchAsync();
		// The awaited fetch may finish after the screen has been freed or removed from the tree.
		// Returning here avoids touching its controls.
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		_fetching = false;
		// An empty string means success. FillTree shows the error whenever it is non-empty.
		_listError = error;
		// A null list keeps the previous answer, so the browser does not blank on a failed fetch.
		if (servers is not null) _listed = servers;
		RebuildRows();
	}

	/// <summary>
	/// Merges the master-server list with what this machine hears on the LAN. Each
	/// listed row's invite code decides whether LAN servers fold INTO it (the same world,
	/// reached another way) or stand alone beneath it.
	/// </summary>
	private void RebuildRows()
	{
		_rows.Clear();
		IReadOnlyCollection<LanServer> lan = _lan?.Servers ?? Array.Empty<LanServer>();

		// A LAN server the master server also lists is the same server — folded into
		// that row rather than shown twice, matched by invite code.
		Dictionary<string, LanServer> lanByCode = new();
		// A LAN server with an empty invite code never folds into a listed row. When two beacons
		// share a code, the later one wins.
		foreach (LanServer server in lan)
			if (server.InviteCode.Length > 0) lanByCode[server.InviteCode] = server;

		HashSet<LanServer> mergedLan = new();
		foreach (ListedServer listed in _listed)
		{
			// Example: a listing with code K7M-2QP and a LAN beacon with the same code produce one
			// "ms:" row, with Where set to "LAN · " plus the country and LanHost set, so
			// connecting skips the master-server lookup.
			LanServer? local = listed.InviteCode.Length > 0 && lanByCode.TryGetValue(listed.InviteCode, out var found)
				? found : null;
			if (local is not null) mergedLan.Add(local);
			string where = listed.Country.Length > 0 ? listed.Country : "Online";
			// The row counts as passworded if either the listing or the LAN beacon says so.
			_rows["ms:" + listed.Id] = new Row("ms:" + listed.Id, listed.Name,
				listed.CurrentPlayers, listed.MaxPlayers,
				local is not null ? "LAN · " + where : where,
				listed.InviteCode, listed.Passworded || (local?.Passworded ?? false),
				listed.Compatible, listed.ProtocolVersion, listed.Id,
				local?.Host, local?.Port ?? 0);
		}

		foreach (LanServer server in lan)
		{
			// LAN-only rows are keyed by host and port, so two beacons from the same endpoint end
			// up as one row.
			if (mergedLan.Contains(server)) continue;
			string key = $"lan:{server.Host}:{server.Port}";
			_rows[key] = new Row(key, server.Name, server.CurrentPlayers, server.MaxPlayers, "LAN",
				server.InviteCode, server.Passworded, server.Compatible, server.ProtocolVersion,
				null, server.Host, server.Port);
		}

		FillTree();
	}

	private void FillTree()
	{
		_tree.Clear();
		// Rows hang off this root, which HideRoot keeps out of view.
		TreeItem root = _tree.CreateItem()!;
		string filter = _search.Text.Trim();

		TreeItem? restore = null;
		int shown = 0;
		// Order: compatible rows first, then rows reachable on the LAN, then most players, then
		// name ignoring case. For example, two compatible online servers with 5 and 2 players list
		// the 5-player one first.
		foreach (Row row in _rows.Values
			.OrderByDescending(row => row.Compatible)
			.ThenByDescending(row => row.LanHost is not null)
			.ThenByDescending(row => row.Players)
			.ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase))
		{
			// The filter matches a case-insensitive substring of the name, location or invite
			// code. An empty filter shows every row.
			if (filter.Length > 0
				&& !row.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
				&& !row.Where.Contains(filter, StringComparison.OrdinalIgnoreCase)
				&& !row.InviteCode.Contains(filter, StringComparison.OrdinalIgnoreCase))
				continue;

			TreeItem item = _tree.CreateItem(root)!;
			item.SetText(0, (row.Passworded ? "🔒 " : string.Empty) + row.Name
				+ (row.Compatible ? string.Empty : $"  (version {row.ProtocolVersion}, you have {1})"));
			// A MaxPlayers of 0 shows only the count, for example "3" rather than "3/0".
			item.SetText(1, row.MaxPlayers > 0 ? $"{row.Players}/{row.MaxPlayers}" : row.Players.ToString());
			item.SetText(2, row.Where);
			item.SetText(3, row.InviteCode);
			// The key travels in column 0's metadata so OnRowSelected can map the tree item back
			// to its row.
			item.SetMetadata(0, row.Key);
			if (!row.Compatible)
			{
				for (int column = 0; column < 4; column++)
				{
					item.SetCustomColor(column, UiKit.Dim * 0.75f);
					// Incompatible rows are dimmed and cannot be selected in any column.
					item.SetSelectable(column, false);
				}
			}
			// Only a compatible row whose key matches the previous selection is reselected.
			if (row.Key == _selectedKey && row.Compatible) restore = item;
			shown++;
		}

		// If the selected row is hidden by the search filter, the selection is dropped and Connect
		// on the browser tab will ask for a pick.
		if (restore is not null) restore.Select(0);
		else _selectedKey = null;

		// While a lookup or fetch is running, its own status message stays on screen.
		if (_busy || _fetching) return;
		if (_listError.Length > 0)
		{
			SetStatus(_listError + " Showing LAN servers only.", bad: true);
			return;
		}
		// With shown = 1 the message reads "1 server."; with 3 it reads "3 servers.".
		SetStatus(shown > 0
			? $"{shown} server{(shown == 1 ? "" : "s")}. Double-click one to join."
			: "No servers found. Host one from Worlds, or use an invite code or direct connect.");
	}

	private void OnRowSelected()
	{
		// Becomes null when nothing is selected.
		_selectedKey = _tree.GetSelected()?.GetMetadata(0).AsString();
	}

	// ------------------------------------------------------------------ connecting

	private void Connect()
	{
		// Ignored while a lookup is running, so a double-click or repeated Enter cannot start a
		// second resolve.
		if (_busy) return;
		switch (_tab)
		{
			case Tab.Browser: ConnectToSelected(); break;
			case Tab.Invite: ConnectByInvite(); break;
			default: ConnectDirect(); break;
		}
	}

	private async void ConnectToSelected()
	{
		// The key can point to a row that a later rebuild removed.
		if (_selectedKey is null || !_rows.TryGetValue(_selectedKey, out Row? row))
		{
			SetStatus("Pick a server from the list first.", bad: true);
			return;
		}
		if (!row.Compatible)
		{
			SetStatus($"{row.Name} runs protocol {row.ProtocolVersion}; this build speaks {1}.", bad: true);
			return;
		}
		// Only checks that some password was typed; whether it is correct is up to the server.
		if (row.Passworded && _password.Text.Length == 0)
		{
			SetStatus(row.Name + " needs a password.", bad: true);
			_password.GrabFocus();
			return;
		}

		// A row heard on the LAN connects there directly, without a master-server lookup.
		if (row.LanHost is not null) { Join(row.LanHost, row.LanPort); return; }

		// ListedId is non-null here because LAN-only rows always carry LanHost and returned above,
		// so only master-server rows reach this lookup.
		SetBusy(true, "Looking up " + row.Name + "…");
		var (address, lookupError) = await MasterServer.ResolveAsync(row.ListedId!);
		// Same guard as in Refresh: the lookup may finish after the screen is gone.
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		SetBusy(false);
		if (address is not { } resolved)
		{
			SetStatus($"Could not reach {row.Name}: {lookupError} Try refreshing.", bad: true);
			return;
		}
		Join(resolved.Host, resolved.Port);
	}

	private async void ConnectByInvite()
	{
		string code = MasterServer.NormaliseInviteCode(_invite.Text);
		// NormaliseInviteCode returns an empty string for input it rejects.
		if (code.Length == 0) { SetStatus("Invite codes are six characters, like K7M-2QP.", bad: true); return; }

		// Probably on this network already — the beacon carries its own code.
		if (_lan?.Servers.FirstOrDefault(server => server.InviteCode == code) is { } local)
		{
			// A beacon carrying the same code is joined directly, with no master-server request.
			Join(local.Host, local.Port);
			return;
		}
		SetBusy(true, $"Looking up {code}…");
		var (address, error) = await MasterServer.ResolveInviteAsync(code);
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		SetBusy(false);
		if (address is not { } resolved)
		{
			// The one lookup error containing "no longer listed" is reworded around the code; any
			// other error is shown unchanged.
			SetStatus(error.Contains("no longer listed") ? $"No server is using {code} right now." : error, bad: true);
			return;
		}
		Join(resolved.Host, resolved.Port);
	}

	private void ConnectDirect()
	{
		string address = _address.Text.Trim();
		// An empty address box means this machine.
		if (address.Length == 0) address = "127.0.0.1";
		// A port outside 1–65535 or non-numeric text falls back to the default. A single colon or
		// a leading bracket in the address lets TrySplitAddress override both values, so a bare
		// IPv6 address with several colons keeps the port box value.
		int port = int.TryParse(_port.Text, out int typed) && typed is > 0 and < 65536
			? typed : 27015;
		// "host:port" typed into the address box quietly wins over the port box.
		if (address.Count(c => c == ':') == 1 || address.StartsWith('['))
			if (MasterServer.TrySplitAddress(address, out string split, out int splitPort))
			{ address = split; port = splitPort; }

		// Saves the values after any split, so the address field and port setting reopen with what
		// was actually used.
		GameSettings.LastJoinAddress = address;
		GameSettings.HostPort = port;
		GameSettings.Save();
		Join(address, port);
	}

	/// <summary>
	/// The password field is shared across all tabs, and the character is read again from the store
	/// at join time.
	/// </summary>
	private void Join(string address, int port) => OnJoin(new SessionRequest
	{
		Role = SessionRole.Join,
		Address = address,
		Port = port,
		Password = _password.Text,
		LocalCharacter = CharacterStore.Selected,
	});

	private void SetBusy(bool busy, string message = "")
	{
		_busy = busy;
		// The connect button is disabled for the length of the lookup and enabled again by
		// SetBusy(false).
		_connect.Disabled = busy;
		// An empty message leaves the status as it was, so SetBusy(false) does not wipe the lookup
		// text before the outcome is shown.
		if (message.Length > 0) SetStatus(message);
	}

	private void SetStatus(string text, bool bad = false)
	{
		_status.Text = text;
		// The colour is set on every call so that a normal message after an error goes back to the
		// dim colour.
		_status.AddThemeColorOverride("font_color", bad ? UiKit.Bad : UiKit.Dim);
	}

	/// <summary>
	/// One browser row. The key is whatever should survive a refresh as "the same
	/// server": the listing id for listed rows, address:port for LAN-only ones.
	/// </summary>
	private sealed record Row(
		string Key, string Name, int Players, int MaxPlayers, string Where,
		string InviteCode, bool Passworded, bool Compatible, int ProtocolVersion,
		string? ListedId, string? LanHost, int LanPort);
}
