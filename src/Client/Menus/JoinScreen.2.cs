/*
 * Lets the player join a server in one of three ways: the server browser, an invite code, or a
 * typed address. BuildScreen lays out a rail of tab buttons and a content column that holds three
 * tab panels, plus the password field and status line that all tabs share. The browser tab merges
 * the master-server list with what the LAN listener hears into keyed rows, then sorts and filters
 * them into a Tree. While that tab is showing, it refreshes on a countdown. Connect dispatches on
 * the active tab, and every path ends in Join, which hands a SessionRequest to OnJoin. Async
 * lookups set a busy flag, and each one checks after its await that the node is still alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Menus;

/// <summary>Join a server: the public browser, an invite code, or a raw address.</summary>
public sealed partial class JoinScreen : MenuScreen
{
    /// <summary>
    /// The values double as indexes into _tabButtons and _tabPanels, so their order must match the
    /// slots those arrays are filled in.
    /// </summary>
    private enum Tab { Browser, Invite, Direct }

    /// <summary>One row in the browser. Keyed, because the same server can be found twice — it's
    /// usually on the public list AND answering on the LAN right beneath it.</summary>
    private sealed record Row(
        string Key, string Name, int Players, int MaxPlayers,
        string Where, string InviteCode, bool Passworded,
        bool Compatible, int ProtocolVersion,
        string? ListedId, string? LanHost, int LanPort,
        bool Maintenance = false)
    {
        /// <summary>A server down for maintenance is still listed, and clicking it anyway would be
        /// a dead end, connect or invite both.</summary>
        public bool Joinable => Compatible && !Maintenance;
    }

    /// <summary>
    /// Join is the only caller, so each connect path, whether browser, invite or direct, hands its
    /// result to the host through this.
    /// </summary>
    public required Action<SessionRequest> OnJoin { get; init; }
    public required Action OnBack { get; init; }

    /// <summary>The empty-space menu backdrop suits a screen of navigation; this one is a working
    /// surface, so it sits on the world like the rest of the pre-game flow.</summary>
    protected override float BackdropAlpha => 0f;

    /// <summary>
    /// Counted in seconds: _Process subtracts each frame's delta from _refreshIn, and Refresh
    /// resets _refreshIn to this value. A manual refresh therefore also pushes back the next
    /// automatic one.
    /// </summary>
    private const double AutoRefreshInterval = 20d;

    /// <summary>
    /// Both arrays are indexed by (int)Tab and walked together by ShowTab, so they must stay the
    /// same length.
    /// </summary>
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[3];
    private readonly Control[] _tabPanels = new Control[3];
    private Tab _tab;
    private Label? _categoryTitle;
    private Label? _categoryDescription;

    private Label? _status;
    private Button? _connect;

    // Direct connect
    private LineEdit? _address;
    private LineEdit? _port;
    // Invite
    private LineEdit? _invite;
    // Shared
    private LineEdit? _password;

    // Browser
    private LineEdit? _search;
    private Tree? _tree;
    /// <summary>
    /// Holds the last list a fetch actually returned. A failed fetch leaves it untouched, so its
    /// rows survive a network error.
    /// </summary>
    private List<ListedServer> _listed = new();
    /// <summary>
    /// Rebuilt from scratch by RebuildRows. Keys are "ms:" plus the listing id for listed servers
    /// and "lan:host:port" for LAN-only ones, so the two kinds never collide.
    /// </summary>
    private readonly Dictionary<string, Row> _rows = new();
    /// <summary>
    /// Outlives tree rebuilds so the selection can be restored. FillTree clears it when the row is
    /// gone, filtered out or no longer joinable.
    /// </summary>
    private string? _selectedKey;
    /// <summary>
    /// An empty string means the last fetch reported no error. Any other value makes FillTree show
    /// it in place of the server count.
    /// </summary>
    private string _listError = string.Empty;
    private double _refreshIn;

    private LanListener? _lan;
    /// <summary>
    /// _fetching keeps Refresh calls from overlapping. _busy is set during an address lookup, where
    /// it blocks Connect and keeps FillTree from overwriting the status.
    /// </summary>
    private bool _fetching;
    private bool _busy;

    protected override void BuildScreen()
    {
        // Throws when no character is selected. Join reads CharacterStore.Selected again at
        // connect time.
        var profile = CharacterStore.Selected
                      ?? throw new InvalidOperationException("JoinScreen needs a selected character.");

        var root = BuildRail("JOIN REALM", $"NEURAL GATEWAY // CONNECTING AS {profile.Name.ToUpperInvariant()}", 38);

        _tabButtons[(int)Tab.Browser] = new MenuActionButton("SERVER BROWSER", "Public and LAN servers", () => ShowTab(Tab.Browser));
        _tabButtons[(int)Tab.Invite] = new MenuActionButton("INVITE CODE", "Join a friend by their code", () => ShowTab(Tab.Invite));
        _tabButtons[(int)Tab.Direct] = new MenuActionButton("DIRECT CONNECT", "Type an address and port", () => ShowTab(Tab.Direct));

        foreach (var tabButton in _tabButtons)
            root.AddChild(tabButton);

        // An expanding spacer that pushes the connect and back buttons to the bottom of the rail.
        root.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });
        var actions = new VBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        root.AddChild(actions);

        _connect = UiKit.AmberAction("CONNECT TO REALM", Connect);
        actions.AddChild(_connect);
        actions.AddChild(UiKit.Action("Back", OnBack));

        var content = BuildContentPanel(out _categoryTitle, out _categoryDescription);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 12);
        column.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        content.AddChild(column);

        _tabPanels[(int)Tab.Browser] = BuildBrowserPanel();
        _tabPanels[(int)Tab.Invite] = BuildInvitePanel();
        _tabPanels[(int)Tab.Direct] = BuildDirectPanel();
        foreach (var panel in _tabPanels)
            column.AddChild(panel);

        // One password field serves all three tabs, and Join sends its text whichever path led
        // there.
        _password = UiKit.Field("Only if the server has one");
        _password.Secret = true;
        _password.TextSubmitted += _ => Connect();
        column.AddChild(UiKit.GlassRow("Server Password", _password, width: 160));

        _status = UiKit.Text(string.Empty, UiKit.Dim, 12);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(_status);

        column.AddChild(UiKit.Text($"Connecting as {profile.Name}  //  {profile.Body}", UiKit.Dim, 12));

        // The listener is created before ShowTab, so the first Refresh already merges any LAN
        // servers it hears. _ExitTree disposes it.
        _lan = new LanListener();
        // Showing the browser tab also triggers the first Refresh.
        ShowTab(Tab.Browser, animate: false);
    }

    public override void _ExitTree()
    {
        // Setting the field to null makes _Process's null check stop polling once the listener is
        // disposed.
        _lan?.Dispose();
        _lan = null;
        base._ExitTree();
    }

    public override void _Process(double delta)
    {
        // Runs before the tab check, so when Poll returns true the rows are rebuilt whichever tab
        // is showing.
        if (_lan is not null && _lan.Poll())
            RebuildRows();

        // The countdown only runs on the browser tab. Switching back to it calls Refresh directly
        // anyway.
        if (_tab != Tab.Browser)
            return;

        _refreshIn -= delta;
        if (_refreshIn <= 0)
            Refresh();
    }

    // ------------------------------------------------------------------ tabs

    private VBoxContainer BuildBrowserPanel()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);

        var tools = new HBoxContainer();
        tools.AddThemeConstantOverride("separation", 10);

        _search = UiKit.Field("Search by name, region or code");
        _search.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Each keystroke re-merges and re-filters the rows already held; it never fetches.
        _search.TextChanged += _ => RebuildRows();
        tools.AddChild(_search);

        var refresh = UiKit.Action("Refresh", Refresh);
        refresh.CustomMinimumSize = new Vector2(130f, 0f);
        tools.AddChild(refresh);
        box.AddChild(tools);

        _tree = new Tree
        {
            Columns = 4,
            HideRoot = true,
            ColumnTitlesVisible = true,
            // Single‑row click selection with dedicated connect button
            SelectMode = Tree.SelectModeEnum.Row,
            CustomMinimumSize = new Vector2(0f, 300f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // These column indexes match the SetText calls in FillTree.
        _tree.SetColumnTitle(0, "SERVER");
        _tree.SetColumnTitle(1, "PLAYERS");
        _tree.SetColumnTitle(2, "WHERE");
        _tree.SetColumnTitle(3, "CODE");
        _tree.SetColumnExpand(0, true);
        for (var i = 1; i < 4; i++)
        {
            _tree.SetColumnExpand(i, false);
            // Column 2, WHERE, gets 130 px; PLAYERS and CODE get 100 px.
            _tree.SetColumnCustomMinimumWidth(i, i == 2 ? 130 : 100);
        }
        _tree.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.32f));
        _tree.AddThemeColorOverride("font_color", UiKit.Ink);
        _tree.AddThemeColorOverride("font_selected_color", UiKit.Gold);
        _tree.AddThemeColorOverride("title_button_color", UiKit.Gold);
        // Remove hover/pressed “button” backgrounds from the title bar
        _tree.AddThemeStyleboxOverride("title_button_normal", new StyleBoxEmpty());
        _tree.AddThemeStyleboxOverride("title_button_hover", new StyleBoxEmpty());
        _tree.AddThemeStyleboxOverride("title_button_pressed", new StyleBoxEmpty());
        if (UiKit.FontConsole is not null)
            _tree.AddThemeFontOverride("title_button_font", UiKit.FontConsole);
        // Selecting a row only records its key. Activating a row runs the same Connect as the
        // button, which dispatches to ConnectToSelected because the browser tab is active.
        _tree.ItemSelected += OnRowSelected;
        _tree.ItemActivated += Connect;
        box.AddChild(_tree);

        return box;
    }

    private VBoxContainer BuildInvitePanel()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);

        _invite = UiKit.Field("K7M-2QP", string.Empty, 9);
        _invite.TextSubmitted += _ => Connect();
        box.AddChild(UiKit.GlassRow("Invite Code", _invite, width: 160));

        box.AddChild(Briefing(
            "JOINING BY CODE",
            "Every listed server has a six-character invite code — a dedicated server prints it on its "
            + "console, a hosted world shows it in the pause menu. The code finds the server wherever "
            + "it is, without anyone having to share an IP address."));

        return box;
    }

    private VBoxContainer BuildDirectPanel()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);

        // Prefilled from the settings that ConnectDirect saves on every attempt.
        _address = UiKit.Field("Address", GameSettings.LastJoinAddress, 128);
        _port = UiKit.Field("Port", GameSettings.HostPort.ToString(), 5);
        _address.TextSubmitted += _ => Connect();
        _port.TextSubmitted += _ => Connect();
        box.AddChild(UiKit.GlassRow("Host Address", _address, width: 160));
        box.AddChild(UiKit.GlassRow("Target Port", _port, width: 160));

        box.AddChild(Briefing(
            "DIRECT CONNECTION",
            "• Same network: the host machine's LAN address (e.g. 192.168.1.100).\n"
            + $"• Over the internet: the host's public address, with UDP port {27015} "
            + "(or theirs) forwarded to it.\n"
            + "• host:port in the address box works too."));

        return box;
    }

    /// <summary>
    /// Builds the boxed explanatory text shared by the invite and direct panels.
    /// </summary>
    private static PanelContainer Briefing(string title, string text)
    {
        var box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.28f));
        var inner = new VBoxContainer();
        inner.AddThemeConstantOverride("separation", 6);
        box.AddChild(inner);
        var header = new Label { Text = title };
        if (UiKit.FontConsole is not null)
            header.AddThemeFontOverride("font", UiKit.FontConsole);
        header.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
        header.AddThemeColorOverride("font_color", UiKit.Gold);
        inner.AddChild(header);
        var body = UiKit.Text(text, UiKit.Dim, 12);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        inner.AddChild(body);
        return box;
    }

    private void ShowTab(Tab tab, bool animate = true)
    {
        // Both Connect's dispatch and _Process's timer read _tab, so it must be set before
        // anything else.
        _tab = tab;
        for (var i = 0; i < _tabPanels.Length; i++)
        {
            _tabPanels[i].Visible = i == (int)tab;
            _tabButtons[i].SetActive(i == (int)tab, animate);
        }
        if (_categoryTitle is not null)
            _categoryTitle.Text = tab switch
            {
                Tab.Browser => "SERVER BROWSER",
                Tab.Invite => "INVITE CODE",
                _ => "DIRECT IP GATEWAY",
            };
        if (_categoryDescription is not null)
            _categoryDescription.Text = tab switch
            {
                Tab.Browser => "PUBLIC LIST AND LOCAL NETWORK",
                Tab.Invite => "JOIN A LISTED SERVER BY ITS CODE",
                _ => "ENTER TARGET HOST TELEMETRY COORDINATES",
            };
        // Clears any message left over from the previous tab.
        SetStatus(string.Empty);

        if (tab == Tab.Browser)
            Refresh();
    }

    // ------------------------------------------------------------------ browser

    private async void Refresh()
    {
        // Reset before the guard. A timer hit while a fetch is still pending then restarts the
        // countdown instead of firing again every frame.
        _refreshIn = AutoRefreshInterval;

        // Only one fetch at a time: Refresh() is also fired by the timer above AutoRefreshInterval,
        // and re-running it mid-await reads as the list repainting under the cursor for no reason.
        if (_fetching)
            return;

        _fetching = true;
        SetStatus("Fetching the server list…");
        var (servers, error) = await MasterServer.FetchAsync();

        // The await can finish after the screen was freed or removed, and touching its controls
        // then would act on a dead node.
        if (!IsInstanceValid(this) || !IsInsideTree())
            return;
        _fetching = false;

        // Stored even on success; FillTree decides from its length whether to show it.
        _listError = error;
        // Keep the previous list on a failed refresh rather than blanking it — the LAN half is
        // still live, and a stale internet list beats an empty screen over a DNS hiccup.
        if (servers is not null)
            _listed = servers;
        RebuildRows();
    }

    /// <summary>Merges the public list with whatever is answering on the LAN right now.</summary>
    private void RebuildRows()
    {
        // Rows are rebuilt wholesale, but their keys are stable between rebuilds, so _selectedKey
        // can still match.
        _rows.Clear();
        var lan = _lan?.Servers ?? Array.Empty<LanServer>();
        // LAN servers are indexed by invite code. Servers without a code cannot be matched and end
        // up as LAN-only rows. If two share a code, the later one wins.
        var lanByCode = new Dictionary<string, LanServer>();
        foreach (var server in lan)
            if (server.InviteCode.Length > 0)
                lanByCode[server.InviteCode] = server;

        // Records the LAN servers already merged into a listed row, so the second loop does not
        // list them again.
        var used = new HashSet<LanServer>();
        foreach (var listed in _listed)
        {
            // A match needs a non-empty code on the listed entry. For example, a listed server
            // from country "DE" whose code a LAN server also announces becomes one row showing
            // "LAN · DE" with LanHost set, so connecting skips the internet lookup.
            var local = listed.InviteCode.Length > 0 && lanByCode.TryGetValue(listed.InviteCode, out var found) ? found : null;
            if (local is not null)
                used.Add(local);
            var region = listed.Country.Length > 0 ? listed.Country : "Online";
            // Passworded and Maintenance are OR'd across both sources, while Compatible and
            // ProtocolVersion come only from the listed entry.
            var row = new Row(
                "ms:" + listed.Id, listed.Name, listed.CurrentPlayers, listed.MaxPlayers,
                local is not null ? $"LAN · {region}" : region,
                listed.InviteCode,
                listed.Passworded || (local?.Passworded ?? false),
                listed.Compatible,
                listed.ProtocolVersion,
                listed.Id, local?.Host, local?.Port ?? 0,
                listed.Maintenance || (local?.Maintenance ?? false));
            _rows["ms:" + listed.Id] = row;
        }

        foreach (var server in lan)
        {
            if (used.Contains(server)) continue;
            // The key is built from host and port, so the same LAN server keeps its key, and its
            // selection, across polls.
            var key = $"lan:{server.Host}:{server.Port}";
            _rows[key] = new Row(
                key, server.Name, server.CurrentPlayers, server.MaxPlayers,
                "LAN", server.InviteCode, server.Passworded, server.Compatible,
                server.ProtocolVersion, null, server.Host, server.Port,
                server.Maintenance);
        }

        FillTree();
    }

    private void FillTree()
    {
        // The tree is cleared and recreated each time; the selection is restored from _selectedKey
        // below.
        _tree!.Clear();
        var root = _tree.CreateItem();
        var filter = _search!.Text.Trim();

        var shown = 0;
        TreeItem? selected = null;
        // Order: compatible first, then not in maintenance, then reachable on the LAN, then most
        // players, then name ignoring case. For example, two compatible non-LAN rows with 8 and 3
        // players show the 8 first.
        foreach (var row in _rows.Values
                     .OrderByDescending(r => r.Compatible)
                     .ThenBy(r => r.Maintenance)
                     .ThenByDescending(r => r.LanHost is not null)
                     .ThenByDescending(r => r.Players)
                     .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            // An empty filter shows everything. Otherwise a case-insensitive substring match in
            // name, WHERE or code is enough, so typing "lan" lists every LAN-reachable row.
            if (filter.Length > 0
                && !row.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !row.Where.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !row.InviteCode.Contains(filter, StringComparison.OrdinalIgnoreCase))
                continue;

            var item = _tree.CreateItem(root);
            // The incompatible label takes precedence over the maintenance label.
            item.SetText(0, (row.Passworded ? "🔒 " : string.Empty) + row.Name
                            + (!row.Compatible ? "  (incompatible)" : row.Maintenance ? "  (in maintenance)" : string.Empty));
            // A MaxPlayers of zero or less shows the bare player count.
            item.SetText(1, row.MaxPlayers > 0 ? $"{row.Players}/{row.MaxPlayers}" : row.Players.ToString());
            item.SetText(2, row.Where);
            item.SetText(3, row.InviteCode);
            // OnRowSelected reads this key back to identify the chosen row.
            item.SetMetadata(0, row.Key);
            // Unjoinable rows are dimmed and made unselectable in every column, so a click cannot
            // pick them, and the tooltip gives the reason.
            if (!row.Joinable)
                for (var column = 0; column < 4; column++)
                {
                    item.SetCustomColor(column, UiKit.Dim * 0.75f);
                    item.SetSelectable(column, false);
                    item.SetTooltipText(column, VersionNote(row));
                }

            // A previously selected row is restored only if it can still be joined.
            if (row.Key == _selectedKey && row.Joinable)
                selected = item;
            shown++;
        }

        // With no restorable row the key is forgotten, so Connect asks the player to pick again.
        if (selected is not null)
            selected.Select(0);
        else
            _selectedKey = null;

        // While a lookup or fetch is running, the status line belongs to that operation.
        if (_busy || _fetching)
            return;
        // A fetch error replaces the count message even when rows from an earlier fetch are still
        // shown.
        if (_listError.Length > 0)
            SetStatus(_listError + " Showing LAN servers only.", bad: true);
        else
            SetStatus(shown > 0
                ? $"{shown} server{(shown == 1 ? "" : "s")}. Double-click one to join."
                : "No servers found. Host one from Worlds, or use an invite code or direct connect.");
    }

    /// <summary>Why this row can't be joined — the client is too old for the server, or the reverse.</summary>
    private static string VersionNote(Row row)
    {
        // Callers only pass unjoinable rows, so a compatible row reaches this method only when it
        // is in maintenance.
        if (row.Compatible && row.Maintenance)
            return "Server is down for maintenance, installing an update. Try again in a few minutes";
        // A ProtocolVersion of 7 or more gets the "newer" wording; anything lower gets the "old"
        // one.
        if (row.ProtocolVersion >= 7)
            return "Server is a newer version; update your game";
        return "Server is an old, incompatible version";
    }

    /// <summary>
    /// Stores null when the selection is cleared.
    /// </summary>
    private void OnRowSelected() => _selectedKey = _tree!.GetSelected()?.GetMetadata(0).AsString();

    // ------------------------------------------------------------------ connect

    private void Connect()
    {
        // Blocks a second connect while a lookup is pending; SetBusy also disables the button.
        if (_busy)
            return;

        switch (_tab)
        {
            case Tab.Browser: ConnectToSelected(); break;
            case Tab.Invite: ConnectByInvite(); break;
            default: ConnectDirect(); break;
        }
    }

    private async void ConnectToSelected()
    {
        // The key is checked against _rows again because a rebuild may have dropped the row since
        // it was selected.
        if (_selectedKey is null || !_rows.TryGetValue(_selectedKey, out var row))
        {
            SetStatus("Pick a server from the list first.", bad: true);
            return;
        }

        if (!row.Joinable)
        {
            SetStatus(VersionNote(row) + ".", bad: true);
            return;
        }
        // This only checks that a password was typed; whether it is right is not checked here.
        if (row.Passworded && _password!.Text.Length == 0)
        {
            SetStatus($"{row.Name} needs a password.", bad: true);
            _password.GrabFocus();
            return;
        }

        // A LAN entry already carries a direct address.
        if (row.LanHost is not null)
        {
            Join(row.LanHost, row.LanPort);
            return;
        }

        // Disables the connect button and takes over the status line until the lookup ends.
        SetBusy(true, $"Looking up {row.Name}…");
        // LAN-only rows always carry LanHost and returned above, so any row reaching this line is
        // a listed one with a ListedId.
        var (address, error) = await MasterServer.ResolveAsync(row.ListedId!);
        if (!IsInstanceValid(this) || !IsInsideTree())
            return;
        // Busy is cleared first so the error or join that follows can set its own status.
        SetBusy(false);

        if (address is null)
        {
            SetStatus($"Could not reach {row.Name}: {error} Try refreshing.", bad: true);
            return;
        }
        Join(address.Value.Host, address.Value.Port);
    }

    private async void ConnectByInvite()
    {
        // An empty result means the text is not a usable code.
        var code = MasterServer.NormaliseInviteCode(_invite!.Text);
        if (code.Length == 0)
        {
            SetStatus("Invite codes are six characters, like K7M-2QP.", bad: true);
            return;
        }

        // Anything already announcing that code on the LAN is exactly what the typist is standing
        // next to, so resolving it over the internet would only be slower and willier.
        if (_lan?.Servers.FirstOrDefault(server => server.InviteCode == code) is { } local)
        {
            Join(local.Host, local.Port);
            return;
        }

        SetBusy(true, $"Looking up {code}…");
        var (address, error) = await MasterServer.ResolveInviteAsync(code);
        if (!IsInstanceValid(this) || !IsInsideTree())
            return;
        SetBusy(false);

        if (address is null)
        {
            // A "no longer listed" error is reworded to name the code; any other error is shown as
            // returned.
            SetStatus(error.Contains("no longer listed", StringComparison.Ordinal)
                ? $"No server is using {code} right now."
                : error, bad: true);
            return;
        }
        Join(address.Value.Host, address.Value.Port);
    }

    private void ConnectDirect()
    {
        // An empty address falls back to loopback. The port falls back to 27015 when it is not a
        // number or lies outside 1–65535, so "70000" becomes 27015.
        var address = _address!.Text.Trim();
        if (address.Length == 0)
            address = "127.0.0.1";
        var port = int.TryParse(_port!.Text, out var typed) && typed is > 0 and < 65536
            ? typed
            : 27015;

        // host:port in the address box — handy after a copy-paste, and the only way IPv6 can be
        // written. Without brackets the right-most colon is the port; bare IPv6 can't be split safely.
        if (address.Count(static c => c == ':') == 1 || address.StartsWith('['))
        {
            if (MasterServer.TrySplitAddress(address, out var host, out var embedded))
            {
                address = host;
                port = embedded;
            }
        }

        // Saved values prefill the address and port fields the next time this screen is built.
        GameSettings.LastJoinAddress = address;
        GameSettings.HostPort = port;
        GameSettings.Save();
        Join(address, port);
    }

    private void Join(string address, int port)
    {
        // Every path ends here. The password comes from the shared field even when it is empty.
        OnJoin(new SessionRequest
        {
            Role = SessionRole.Join,
            Address = address,
            Port = port,
            Password = _password!.Text,
            LocalCharacter = CharacterStore.Selected,
        });
    }

    /// <summary>
    /// An empty message leaves the status text as it was, so SetBusy(false) does not clear the
    /// lookup text.
    /// </summary>
    private void SetBusy(bool busy, string message = "")
    {
        _busy = busy;
        _connect!.Disabled = busy;
        if (message.Length > 0)
            SetStatus(message);
    }

    /// <summary>
    /// The bad flag picks the error colour; otherwise the text is dim.
    /// </summary>
    private void SetStatus(string text, bool bad = false)
    {
        _status!.Text = text;
        _status.AddThemeColorOverride("font_color", bad ? UiKit.Bad : UiKit.Dim);
    }
}
