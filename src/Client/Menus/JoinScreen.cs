/*
 * Builds the join screen, where the browser, invite-code and direct-address tabs all end in Join,
 * which puts together a SessionRequest and passes it to OnJoin or OnNeedsOfficial. The browser
 * combines three sources into the _rows dictionary: the master server's list, which Refresh
 * fetches when the tab opens and every AutoRefreshInterval seconds while it stays open; servers
 * heard by a LanListener polled each frame; and saved favourites. Tree items carry their row's key
 * as metadata. FillTree rebuilds the whole tree from _rows after every change, sorting it,
 * filtering it by search words and restoring the remembered selection. Pings, hostname lookups and
 * flag images are fetched in the background into static caches shared by every instance. Their
 * results come back through deferred calls on the main thread, which redraw the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Menus;

/// <summary>Full-screen multiplayer gateway, now a server browser.</summary>
/// <remarks>
///   The browser lists every live server on the master server together with any found
///   on the local network, marks which ones match this build, and shows where each one
///   is. Invite codes and direct IP stay available, which is also what still works with
///   no network at all, so a machine that cannot reach the list loses nothing.
/// </remarks>
public sealed partial class JoinScreen : MenuScreen
{
	/// <summary>
	/// Both arrays are indexed by (int)Tab, so the Browser, Invite, Direct order of the enum must
	/// match the size 3 and the order BuildScreen fills them in. ShowTab walks both arrays with the
	/// same index.
	/// </summary>
	private readonly MenuActionButton[] _tabButtons = new MenuActionButton[3];
	private readonly Control[] _tabPanels = new Control[3];
	/// <summary>
	/// Decides what Connect does and whether _Process counts down to the next automatic refresh.
	/// </summary>
	private Tab _tab;
	private Label _categoryTitle;
	private Label _categoryDescription;
	private Label _status;
	private Button _connect;
	private LineEdit _address;
	private LineEdit _port;
	private LineEdit _invite;
	private LineEdit _password;
	private LineEdit _search;
	private Tree _tree;
	/// <summary>
	/// Created in BuildScreen and disposed in _ExitTree, after which it is null; each use checks
	/// for that.
	/// </summary>
	private LanListener _lan;

	// The browser list, as last fetched from the master server.
	private List<ListedServer> _listed = new();

	// One entry per row in the tree, by a key the tree item carries as metadata.
	private readonly Dictionary<string, Row> _rows = new();

	// Fetching again re-sorts and re-selects the first row, which would yank the mouse
	// out from under someone choosing between two servers. Remember the pick.
	private string _selectedKey;

	// Re-scan for servers every so often while the browser is showing, so the list tracks
	// reality rather than being as old as the click that opened this screen.
	private const double AutoRefreshInterval = 20.0;

	/// <summary>
	/// Seconds until the next automatic Refresh. _Process subtracts the frame delta only while the
	/// browser tab shows, and Refresh resets it even when it returns early.
	/// </summary>
	private double _refreshIn;
	/// <summary>
	/// _fetching is set while a master list request is out, and _busy while a lookup for Connect
	/// runs. Either one stops FillTree from overwriting the status line.
	/// </summary>
	private bool _fetching;
	private bool _busy;

	// Why the list could not be fetched (DNS down, no network), shown under the table.
	// LAN servers can still populate it, so this is a note, not an error.
	private string _listError = string.Empty;

	// Column the server list is sorted by. Clicking a title picks it; clicking the
	// same column again flips between ascending and descending.
	private int _sortColumn = 5;
	/// <summary>
	/// Starts on column 5, the ping column, ascending, so the lowest pings come first.
	/// </summary>
	private bool _sortAscending = true;

	// Favourites filter and the right-click menu of a row.
	private Button _favouritesOnly;
	/// <summary>
	/// Created on the first right-click and kept as a child. _rowMenuKey remembers the row the menu
	/// was opened for, because the tree may be redrawn before an item is picked.
	/// </summary>
	private PopupMenu _rowMenu;
	private string _rowMenuKey;
	/// <summary>
	/// The star column shows the favourite mark and is never used as a sort key.
	/// </summary>
	private const int StarColumn = 0;

	// The browser's own titles; the sorted column gets an arrow added.
	private static readonly string[] BaseColumnTitles =
		["", "SERVER", "FEATURES", "PLAYERS", "WHERE", "PING"];

	private static int ColumnCount => BaseColumnTitles.Length;

	/// <summary>
	/// Shared by every JoinScreen and kept across screens. PingCache maps a row key to its last
	/// round trip in milliseconds (-1 when there was no reply) and the seconds since engine start
	/// when it was measured. PingingKeys holds the keys with a ping in flight, so each row is
	/// pinged only once at a time.
	/// </summary>
	private static readonly Dictionary<string, (int rtt, double time)> PingCache = new(System.StringComparer.OrdinalIgnoreCase);
	private static readonly HashSet<string> PingingKeys = new(System.StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// ResolvedHosts maps a listing id to the host the master server returned, or to an empty
	/// string when the lookup failed. ResolveAskedAt records when each id was last asked. Both are
	/// guarded by locking ResolvedHosts, because a background task writes them.
	/// </summary>
	private static readonly Dictionary<string, string> ResolvedHosts = new(System.StringComparer.OrdinalIgnoreCase);
	private static readonly Dictionary<string, double> ResolveAskedAt = new(System.StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Flag textures keyed by lowercase two-letter code, and the codes that have had a download
	/// started, the latter guarded by locking DownloadingFlags.
	/// </summary>
	private static readonly Dictionary<string, Texture2D> FlagTextures = new(System.StringComparer.OrdinalIgnoreCase);
	private static readonly HashSet<string> DownloadingFlags = new(System.StringComparer.OrdinalIgnoreCase);

	// Stop hostname lookups after this many attempts per minute across all servers.
	private static int _resolvesThisMinute;
	/// <summary>
	/// Start, in seconds since engine start, of the one-minute window the counter above applies to.
	/// It is read and reset only inside ResolvedHost's lock.
	/// </summary>
	private static double _resolveMinute;
	private const int MaxResolvesPerMinute = 30;

	/// <summary>
	/// Finds a flag for a two-letter country code by trying, in order, the memory cache, the packed
	/// resource, the same path read as a file from disk, and the user cache; a hit at any step is
	/// cached. If the user cache has no file, it starts a download and returns null, so the row
	/// shows text until FlagsUpdated redraws it. Example: "SE" becomes "se" and is looked up as
	/// se.png in each place.
	/// </summary>
	private static Texture2D GetFlagTexture(string code)
	{
		// Codes that are not two characters, and the placeholders "??" and "--", get no flag and
		// start no download.
		if (string.IsNullOrWhiteSpace(code) || code.Length != 2 || code is "??" or "--") return null;
		string lower = code.ToLowerInvariant();

		if (FlagTextures.TryGetValue(lower, out var cachedTex)) return cachedTex;

		// 1. Try packed resource
		string resPath = "res://Assets/UI/Flags/" + lower + ".png";
		// Load errors at each step are swallowed so the next source is tried.
		if (ResourceLoader.Exists(resPath))
		{
			try
			{
				var tex = GD.Load<Texture2D>(resPath);
				if (tex != null)
				{
					FlagTextures[lower] = tex;
					return tex;
				}
			}
			catch { }
		}

		// 2. Try local file on disk
		string localPath = ProjectSettings.GlobalizePath(resPath);
		if (System.IO.File.Exists(localPath))
		{
			try
			{
				var image = Image.LoadFromFile(localPath);
				if (image != null)
				{
					var tex = ImageTexture.CreateFromImage(image);
					FlagTextures[lower] = tex;
					return tex;
				}
			}
			catch { }
		}

		// 3. Try user cache directory
		string userPath = ProjectSettings.GlobalizePath("user://flags/" + lower + ".png");
		if (System.IO.File.Exists(userPath))
		{
			try
			{
				var image = Image.LoadFromFile(userPath);
				if (image != null)
				{
					var tex = ImageTexture.CreateFromImage(image);
					FlagTextures[lower] = tex;
					return tex;
				}
			}
			catch { }
		}
		else
		{
			// 4. Download if missing
			_ = DownloadFlagAsync(lower);
		}

		return null;
	}

	/// <summary>
	/// Static so a download started from one screen reaches whichever screens are subscribed.
	/// BuildScreen subscribes and _ExitTree unsubscribes.
	/// </summary>
	private static event System.Action FlagsUpdated;

	private static async System.Threading.Tasks.Task DownloadFlagAsync(string lower)
	{
		lock (DownloadingFlags)
		{
			// Add returns false when the code is already there, so a repeat call for the same code
			// stops here.
			if (!DownloadingFlags.Add(lower)) return;
		}

		try
		{
			using var client = new System.Net.Http.HttpClient();
			client.Timeout = System.TimeSpan.FromSeconds(5);
			byte[] bytes = await client.GetByteArrayAsync("https://flagcdn.com/w40/" + lower + ".png");
			if (bytes.Length > 0)
			{
				string dir = ProjectSettings.GlobalizePath("user://flags");
				System.IO.Directory.CreateDirectory(dir);
				string path = System.IO.Path.Combine(dir, lower + ".png");
				await System.IO.File.WriteAllBytesAsync(path, bytes);

				var image = new Image();
				var err = image.LoadPngFromBuffer(bytes);
				if (err == Error.Ok)
				{
					var tex = ImageTexture.CreateFromImage(image);
					FlagTextures[lower] = tex;
					// Raised through a deferred call so subscribers, which redraw nodes, run on
					// the main thread whatever thread this continuation is on.
					Callable.From(NotifyFlagsUpdated).CallDeferred();
				}
			}
		}
		catch { }
	}

	private static void NotifyFlagsUpdated()
	{
		FlagsUpdated?.Invoke();
	}

	/// <summary>
	/// Builds the WHERE column's tooltip text: a country name, then a locale tag. The search box
	/// matches this text too. Codes outside the table fall back to the upper-case code and a tag
	/// built from it, so "mx" gives "MX, mx-MX". Malformed or placeholder codes give an empty
	/// string, which FillTree treats as no country.
	/// </summary>
	private static string CountryLabel(string code)
	{
		if (string.IsNullOrWhiteSpace(code) || code.Length != 2 || code is "??" or "--") return string.Empty;
		string upper = code.ToUpperInvariant();

		string name = upper switch
		{
			"SE" => "Sweden",
			"NO" => "Norway",
			"FI" => "Finland",
			"DK" => "Denmark",
			"IS" => "Iceland",
			"DE" => "Germany",
			"UK" or "GB" => "United Kingdom",
			"US" => "United States",
			"FR" => "France",
			"NL" => "Netherlands",
			"PL" => "Poland",
			"ES" => "Spain",
			"IT" => "Italy",
			"CA" => "Canada",
			"AU" => "Australia",
			"AT" => "Austria",
			"BE" => "Belgium",
			"CH" => "Switzerland",
			"IE" => "Ireland",
			"PT" => "Portugal",
			"CZ" => "Czech Republic",
			"EE" => "Estonia",
			"LV" => "Latvia",
			"LT" => "Lithuania",
			"JP" => "Japan",
			"KR" => "South Korea",
			"BR" => "Brazil",
			"UA" => "Ukraine",
			_ => upper
		};

		// The locale tag is only text for the label and search; nothing here formats with it.
		string locale = upper switch
		{
			"SE" => "sv-SE",
			"NO" => "nb-NO",
			"FI" => "fi-FI",
			"DK" => "da-DK",
			"IS" => "is-IS",
			"DE" => "de-DE",
			"UK" or "GB" => "en-GB",
			"US" => "en-US",
			"FR" => "fr-FR",
			"NL" => "nl-NL",
			"PL" => "pl-PL",
			"ES" => "es-ES",
			"IT" => "it-IT",
			"CA" => "en-CA",
			"AU" => "en-AU",
			"AT" => "de-AT",
			"BE" => "nl-BE",
			"CH" => "de-CH",
			"IE" => "en-IE",
			"PT" => "pt-PT",
			"CZ" => "cs-CZ",
			"EE" => "et-EE",
			"LV" => "lv-LV",
			"LT" => "lt-LT",
			"JP" => "ja-JP",
			"KR" => "ko-KR",
			"BR" => "pt-BR",
			"UA" => "uk-UA",
			_ => upper.ToLowerInvariant() + "-" + upper
		};

		return name + ", " + locale;
	}

	public const string FavouriteMark = "★";
	/// <summary>
	/// Both marks carry a variation selector so they render as emoji.
	/// </summary>
	public const string OfficialMark = "🛡\uFE0F";

	/// <summary>
	/// Turns a server's feature string ("pvp|test|season=winter") into marks for
	/// the browser: one icon per active rule, and one word per rule in the tooltip.
	/// Unknown tags still show their word, so a new build does not make an old
	/// client list garbage.
	/// </summary>
	internal static (string icon, string tooltip) FormatFeatures(string features, bool official = false)
	{
		// Nothing is shown unless the server is official or has features. An official server with
		// no features still gets its badge.
		if (!official && string.IsNullOrWhiteSpace(features)) return (string.Empty, string.Empty);
		// The rules are read back out of the same feature string the browser shows.
		var rules = SessionRules.FromFeatures(features);
		// Parsed once here, and used only when an xp= tag is present.
		float xp = SessionRules.XpRateFrom(features);
		// Splits on '|', dropping empty pieces and trimming the rest, so "pvp| |season=winter"
		// gives two parts.
		string[] parts = string.IsNullOrWhiteSpace(features)
			? [] : features.Split('|', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

		// Every branch adds an icon and a word together, so the two lists stay the same length.
		var icons = new List<string>(parts.Length + (official ? 1 : 0));
		var words = new List<string>(parts.Length + (official ? 1 : 0));
		// Lead with the official badge.
		if (official)
		{
			icons.Add(OfficialMark);
			words.Add("Official Zalteno server (account required)");
		}
		foreach (string part in parts)
		{
			string lower = part.ToLowerInvariant();
			if (lower is "test" or "dev") continue; // test and dev builds get no mark here
			// The label keeps the value's own case but capitalises its first letter.
			// "season=winter" gives the snowflake and "Winter", while an unknown value such as
			// "season=monsoon" gives the globe and "Monsoon". An empty value gives an empty word.
			if (lower.StartsWith("season="))
			{
				string value = part["season=".Length..].Trim();
				string season = value.ToLowerInvariant() switch
				{
					"winter" => "❄\uFE0F",
					"summer" => "☀\uFE0F",
					"autumn" or "fall" => "🍂",
					"spring" => "🌸",
					"auto" or "dynamic" => "🔄",
					_ => "🌐",
				};
				string label = value.ToLowerInvariant() is "auto" or "dynamic"
					? "Auto Season"
					: value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
				icons.Add(season);
				words.Add(label);
			}
			else if (lower == "pvp")
			{
				icons.Add("⚔\uFE0F");
				// The word is the parsed rules' own description, so pvp, pve and teams tags all
				// describe the same SessionRules.
				words.Add(rules.Describe());
			}
			else if (lower == "pve")
			{
				// Cooperative, but only when the server actually runs more than one
				// crew. A solo host shows nothing.
				if (rules.Teams > 1)
				{
					icons.Add("🤝");
					words.Add(rules.Describe());
				}
			}
			else if (lower.StartsWith("teams="))
			{
				// Only when no pvp or pve tag already draws the mark for the teams.
				if (!parts.Any(t => t.Equals("pvp", System.StringComparison.OrdinalIgnoreCase)
					|| t.Equals("pve", System.StringComparison.OrdinalIgnoreCase))
					&& (rules.Teams > 1 || rules.IsPvP))
				{
					// With only a teams= tag present, the icon follows rules.IsPvP: crossed swords
					// for PvP, otherwise the handshake.
					icons.Add(rules.IsPvP ? "⚔\uFE0F" : "🤝");
					words.Add(rules.Describe());
				}
			}
			else if (lower.StartsWith("xp="))
			{
				icons.Add("⭐");
				// Whole rates print without decimals and other rates with one, in the invariant
				// culture: 2 gives "XP x2" and 1.5 gives "XP x1.5".
				string rateText = xp % 1f == 0f ? $"{(int)xp}" : xp.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
				words.Add("XP x" + rateText);
			}
			else
			{
				icons.Add("🏷\uFE0F");
				words.Add(part);
			}
		}
		// The FEATURES column shows the icons separated by spaces. Its tooltip shows the words
		// separated by commas, and the search matches them too.
		return (string.Join(" ", icons), string.Join(", ", words));
	}

	/// <summary>One row in the browser, whether it came from the master list, the LAN, or both.</summary>
	private sealed record Row(
		string Key, string Name, int Players, int MaxPlayers, string Where, string InviteCode,
		bool Passworded, bool Compatible, int ProtocolVersion,
		string ListedId, string LanHost, int LanPort, bool Maintenance = false,
		string Features = "", string Country = "", string Address = "", bool Official = false, string ListKey = "",
		bool Favourite = false, bool Listed = true)
	{
		// Listed, running this build, and not in maintenance.
		public bool Joinable => Listed && Compatible && !Maintenance;

		// host:port of a server seen on the local network.
		public string LanAddress => LanHost != null ? $"{LanHost}:{LanPort}" : string.Empty;
	}

	/// <summary>
	/// Formats a ping for the ping column: a gray dot when there was no reply,
	/// green/yellow/orange/red dots by tier.
	/// </summary>
	private static (string text, string tooltip) FormatPing(int ping)
	{
		// Tier boundaries are exclusive: 49 ms is green, 50 yellow, 100 orange, and 180 or more
		// red. The -1 stored for no reply gives the grey dot.
		if (ping < 0) return ("⚪ --", "Unreachable / no response");
		if (ping < 50) return ($"🟢 {ping} ms", $"Excellent ping ({ping} ms)");
		if (ping < 100) return ($"🟡 {ping} ms", $"Good ping ({ping} ms)");
		if (ping < 180) return ($"🟠 {ping} ms", $"Fair ping ({ping} ms)");
		return ($"🔴 {ping} ms", $"Poor ping ({ping} ms)");
	}

	/// <summary>
	/// Sort key for the ping column, lowest first. Measured rows sort by round trip, negated when
	/// descending so that ThenBy still works. Unpinged rows follow at 1,000,000, rows with no reply
	/// at 2,000,000, and incompatible rows come last at 3,000,000. Example, ascending: 40 ms, 120
	/// ms, not yet pinged, unreachable. Descending flips only the measured rows, so rows without a
	/// number stay at the bottom.
	/// </summary>
	private static int GetPingSortKey(Row row, bool ascending)
	{
		if (!row.Compatible) return 3_000_000;
		if (PingCache.TryGetValue(row.Key, out var cache))
		{
			if (cache.rtt >= 0) return ascending ? cache.rtt : -cache.rtt;
			return 2_000_000;
		}
		return 1_000_000;
	}

	// The host of a listed server, asked of the master server in the background and
	// remembered. Returns null until it is known; lookups are limited per minute.
	private string ResolvedHost(string listedId)
	{
		lock (ResolvedHosts)
		{
			if (ResolvedHosts.TryGetValue(listedId, out string known) && known.Length > 0) return known;

			double now = Time.GetTicksMsec() / 1000.0;
			if (ResolveAskedAt.TryGetValue(listedId, out double askedAt) && now - askedAt < 60.0) return null;
			// Fixed windows: the counter resets once 60 s have passed since the window began. For
			// example, 30 lookups in the first 10 s leave none for the rest of that minute.
			if (now - _resolveMinute >= 60.0)
			{
				_resolveMinute = now;
				_resolvesThisMinute = 0;
			}
			if (_resolvesThisMinute >= MaxResolvesPerMinute) return null;
			_resolvesThisMinute++;
			ResolveAskedAt[listedId] = now;
		}

		// The lookup runs on a pool thread outside the lock, and its result is written back under
		// the lock.
		Task.Run(async () =>
		{
			var (resolved, _) = await MasterServer.ResolveAsync(listedId);
			lock (ResolvedHosts)
			{
				ResolvedHosts[listedId] = resolved?.Host ?? string.Empty;
			}
			if (resolved.HasValue)
			{
				Callable.From(() =>
				{
					// The screen may have been freed or removed while the lookup ran.
					if (IsInstanceValid(this) && IsInsideTree()) TriggerPings();
				}).CallDeferred();
			}
		});
		return null;
	}

	/// <summary>
	/// Starts a background ping for each compatible row whose host is known and whose cached ping
	/// is missing or at least 10 s old. The host comes from the LAN listener first, then the
	/// listing's address, then ResolvedHost, which may return null now and call this method again
	/// later. Each ping waits up to 1000 ms, and no reply or an exception stores -1. Called from
	/// RebuildRows, so every refresh re-pings stale rows.
	/// </summary>
	private void TriggerPings()
	{
		double now = Time.GetTicksMsec() / 1000.0;
		foreach (var row in _rows.Values)
		{
			if (!row.Compatible) continue;

			string targetHost = row.LanHost;
			if (string.IsNullOrEmpty(targetHost) && row.Address.Length > 0
				&& MasterServer.TrySplitAddress(row.Address, out string h, out int _))
				targetHost = h;

			if (string.IsNullOrEmpty(targetHost) && !string.IsNullOrEmpty(row.ListedId))
				targetHost = ResolvedHost(row.ListedId);

			if (string.IsNullOrEmpty(targetHost)) continue;

			if (!PingCache.TryGetValue(row.Key, out var cache) || now - cache.time >= 10.0)
			{
				lock (PingingKeys)
				{
					// Skips rows already being pinged. The key is removed when that ping finishes,
					// whatever its outcome.
					if (!PingingKeys.Add(row.Key)) continue;
				}
				var rowKey = row.Key;
				var pingHost = targetHost;
				// Ping the host off the main thread; the list redraws when the answer is in.
				Task.Run(async () =>
				{
					int rtt = -1;
					try
					{
						using var ping = new System.Net.NetworkInformation.Ping();
						var reply = await ping.SendPingAsync(pingHost, 1000);
						if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
							rtt = (int)reply.RoundtripTime;
					}
					catch { }

					lock (PingingKeys) { PingingKeys.Remove(rowKey); }
					// The time is taken when the answer arrives, so the 10 s freshness counts from
					// the reply.
					double pingedAt = Time.GetTicksMsec() / 1000.0;
					Callable.From(() =>
					{
						// Written only on the main thread, where FillTree and GetPingSortKey read
						// it.
						PingCache[rowKey] = (rtt, pingedAt);
						if (IsInsideTree()) FillTree();
					}).CallDeferred();
				});
			}
		}
	}

	// Redraws the list once a flag has loaded.
	private void OnFlagsUpdated()
	{
		// The static event can fire while this screen is outside the scene tree, and then there is
		// nothing to redraw.
		if (!IsInsideTree()) return;
		FillTree();
	}

	/// <summary>
	/// Set by whoever creates the screen. OnJoin receives the finished request. OnNeedsOfficial
	/// receives it instead when the server is official and the selected character may not play
	/// there. OnBack runs for Back and for the pad's back button.
	/// </summary>
	public required System.Action<SessionRequest> OnJoin { get; init; }
	public required System.Action<SessionRequest> OnNeedsOfficial { get; init; }
	public required System.Action OnBack { get; init; }

	protected override float BackdropAlpha => 0f;

	/// <summary>
	/// Throws unless a character is selected. Builds the rail with the three tab buttons, Connect
	/// and Back, then the content panel with the three stacked tab panels, of which ShowTab keeps
	/// one visible, followed by the shared password field and status line. The LAN listener and
	/// flag subscription start here and stop in _ExitTree. The final ShowTab fires the first
	/// Refresh.
	/// </summary>
	protected override void BuildScreen()
	{
		var character = CharacterStore.Selected
			?? throw new System.InvalidOperationException("JoinScreen needs a selected character.");

		var layout = BuildRail("JOIN REALM", "NEURAL GATEWAY // CONNECTING AS " + character.Name.ToUpperInvariant(), 38);
		_tabButtons[(int)Tab.Browser] = new MenuActionButton("SERVER BROWSER", "Public and LAN servers", () => ShowTab(Tab.Browser));
		_tabButtons[(int)Tab.Invite] = new MenuActionButton("INVITE CODE", "Join a friend by their code", () => ShowTab(Tab.Invite));
		_tabButtons[(int)Tab.Direct] = new MenuActionButton("DIRECT CONNECT", "Type an address and port", () => ShowTab(Tab.Direct));
		foreach (var tabButton in _tabButtons) layout.AddChild(tabButton);
		// An expanding spacer pushes the actions to the bottom of the rail.
		layout.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

		var actionStack = new VBoxContainer();
		actionStack.AddThemeConstantOverride("separation", 8);
		layout.AddChild(actionStack);

		_connect = UiKit.AmberAction("CONNECT TO REALM", Connect);
		actionStack.AddChild(_connect);
		var back = UiKit.Action("Back", OnBack);
		actionStack.AddChild(back);
		// Escape/B goes back, the same as pressing Back.
		PadBack = () => back.EmitSignal(BaseButton.SignalName.Pressed);

		var content = BuildContentPanel(out _categoryTitle, out _categoryDescription);
		var stack = new VBoxContainer();
		stack.AddThemeConstantOverride("separation", 12);
		stack.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		stack.SizeFlagsVertical = SizeFlags.ExpandFill;
		content.AddChild(stack);
		// Added in Tab order so each panel's index matches its button.
		_tabPanels[(int)Tab.Browser] = BuildBrowserPanel();
		_tabPanels[(int)Tab.Invite] = BuildInvitePanel();
		_tabPanels[(int)Tab.Direct] = BuildDirectPanel();
		_tabPanels[(int)Tab.Browser].SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_tabPanels[(int)Tab.Browser].SizeFlagsVertical = SizeFlags.ExpandFill;
		foreach (var tabPanel in _tabPanels) stack.AddChild(tabPanel);

		_password = UiKit.Field("Only if the server has one");
		_password.Secret = true;
		// Enter in the password field connects using whichever tab is active.
		_password.TextSubmitted += _ => Connect();
		stack.AddChild(UiKit.GlassRow("Server Password", _password));

		_status = UiKit.Text(string.Empty, UiKit.Dim, 12);
		_status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		stack.AddChild(_status);
		stack.AddChild(UiKit.Text($"Connecting as {character.Name}  //  {character.Body}", UiKit.Dim, 12));

		_lan = new LanListener();
		FlagsUpdated += OnFlagsUpdated;
		ShowTab(Tab.Browser, animate: false);
	}

	/// <summary>
	/// FlagsUpdated is static, so without unsubscribing it would keep this screen referenced and
	/// would keep calling it.
	/// </summary>
	public override void _ExitTree()
	{
		FlagsUpdated -= OnFlagsUpdated;
		_lan?.Dispose();
		_lan = null;
		base._ExitTree();
	}

	/// <summary>
	/// Poll reports whether the LAN set changed, and then the rows are rebuilt even on another tab.
	/// The countdown runs only on the browser tab; going back to it refreshes through ShowTab
	/// anyway.
	/// </summary>
	public override void _Process(double delta)
	{
		if (_lan is not null && _lan.Poll()) RebuildRows();
		if (_tab != Tab.Browser) return;

		_refreshIn -= delta;
		if (_refreshIn <= 0) Refresh();
	}

	// - Server browser

	private VBoxContainer BuildBrowserPanel()
	{
		var panel = new VBoxContainer();
		panel.AddThemeConstantOverride("separation", 10);
		panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		panel.SizeFlagsVertical = SizeFlags.ExpandFill;

		// Search, the favourites filter and refresh, above the list.
		var quick = new HBoxContainer();
		quick.AddThemeConstantOverride("separation", 10);

		_search = UiKit.Field("Search by name, features, region or code");
		_search.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_search.TextChanged += _ => RebuildRows();
		quick.AddChild(_search);

		// The toggle only filters inside FillTree, so no refetch is needed.
		_favouritesOnly = UiKit.Action("★ Favourites", FillTree);
		_favouritesOnly.ToggleMode = true;
		_favouritesOnly.TooltipText = "Show only your favourite servers. Right-click a server to add or remove it.";
		_favouritesOnly.CustomMinimumSize = new Vector2(150, 0);
		quick.AddChild(_favouritesOnly);

		var refresh = UiKit.Action("Refresh", Refresh);
		refresh.CustomMinimumSize = new Vector2(130, 0);
		quick.AddChild(refresh);

		panel.AddChild(quick);

		// Six columns in BaseColumnTitles order: star, server, features, players, where, ping. The
		// indices below and in FillTree's sort switch follow that order.
		_tree = new Tree
		{
			Columns = ColumnCount,
			HideRoot = true,
			ColumnTitlesVisible = true,
			SelectMode = Tree.SelectModeEnum.Row,
			CustomMinimumSize = new Vector2(0, 300),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
		};
		UpdateColumnTitles();
		// Only the server name column expands; the others keep fixed minimum widths.
		_tree.SetColumnExpand(0, false);
		_tree.SetColumnCustomMinimumWidth(0, 36);
		_tree.SetColumnExpand(1, true);
		_tree.SetColumnExpand(2, false);
		_tree.SetColumnCustomMinimumWidth(2, 140); // icons only
		_tree.SetColumnExpand(3, false);
		_tree.SetColumnCustomMinimumWidth(3, 90);
		_tree.SetColumnExpand(4, false);
		_tree.SetColumnCustomMinimumWidth(4, 110); // flag + country text
		_tree.SetColumnExpand(5, false);
		_tree.SetColumnCustomMinimumWidth(5, 95);
		_tree.AddThemeStyleboxOverride("panel", UiKit.GlassPill(alpha: 0.32f));
		_tree.AddThemeColorOverride("font_color", UiKit.Ink);
		_tree.AddThemeColorOverride("font_selected_color", UiKit.Gold);
		// Column titles in gold, without a button frame.
		_tree.AddThemeColorOverride("title_button_color", UiKit.Gold);
		_tree.AddThemeStyleboxOverride("title_button_normal", new StyleBoxEmpty());
		_tree.AddThemeStyleboxOverride("title_button_hover", new StyleBoxEmpty());
		_tree.AddThemeStyleboxOverride("title_button_pressed", new StyleBoxEmpty());
		if (UiKit.FontConsole is { } f) _tree.AddThemeFontOverride("title_button_font", f);
		_tree.ColumnTitleClicked += OnColumnTitleClicked;
		_tree.ItemSelected += OnRowSelected;
		// Double-click or Enter on a row connects, the same as the Connect button.
		_tree.ItemActivated += Connect;
		// Right-clicks are caught from raw input to open the favourites menu.
		_tree.GuiInput += OnTreeInput;
		panel.AddChild(_tree);

		return panel;
	}

	// Re-draws the column headers, adding an arrow to the title of the column
	// currently used for sorting.
	private void UpdateColumnTitles()
	{
		for (int i = 0; i < BaseColumnTitles.Length; ++i)
		{
			string title = BaseColumnTitles[i];
			if (i == _sortColumn) title += _sortAscending ? " ▲" : " ▼";
			_tree.SetColumnTitle(i, title);
		}
	}

	// A left-click on a column title sorts by it; on the same column again it flips the direction.
	private void OnColumnTitleClicked(long column, long mouseButtonIndex)
	{
		if (mouseButtonIndex != (long)MouseButton.Left) return;
		if (column == StarColumn) return;

		int col = (int)column;
		if (_sortColumn == col) _sortAscending = !_sortAscending;
		else
		{
			_sortColumn = col;
			// A new column starts ascending, except players (column 3), which starts descending so
			// the fullest servers come first.
			_sortAscending = col != 3;
		}
		UpdateColumnTitles();
		FillTree();
	}

	private VBoxContainer BuildInvitePanel()
	{
		var panel = new VBoxContainer();
		panel.AddThemeConstantOverride("separation", 10);

		// Limited to 9 characters. On connect, MasterServer.NormaliseInviteCode turns the text
		// into a code, and an empty result counts as invalid.
		_invite = UiKit.Field("K7M-2QP", string.Empty, 9);
		_invite.TextSubmitted += _ => Connect();
		panel.AddChild(UiKit.GlassRow("Invite Code", _invite));
		panel.AddChild(Briefing("JOINING BY CODE",
			"Every listed server has a six-character invite code — a dedicated server prints it on its console, " +
			"a hosted world shows it in the pause menu. The code finds the server wherever it is, " +
			"without anyone having to share an IP address."));
		return panel;
	}

	private VBoxContainer BuildDirectPanel()
	{
		var panel = new VBoxContainer();
		panel.AddThemeConstantOverride("separation", 10);

		// Prefilled with the last address and port, which ConnectDirect saves on every attempt.
		_address = UiKit.Field("Address", GameSettings.LastJoinAddress, 128);
		_port = UiKit.Field("Port", GameSettings.HostPort.ToString(), 5);
		_address.TextSubmitted += _ => Connect();
		_port.TextSubmitted += _ => Connect();
		panel.AddChild(UiKit.GlassRow("Host Address", _address));
		panel.AddChild(UiKit.GlassRow("Target Port", _port));

		panel.AddChild(Briefing(
			"DIRECT CONNECTION",
			$"• Same network: the host machine's LAN address (e.g. 192.168.1.100).\n" +
			$"• Over the internet: the host's public address, with UDP port {27015} " +
			$"(or theirs) forwarded to it.\n• host:port in the address box works too."));
		return panel;
	}

	/// <summary>
	/// A titled card of wrapped explanatory text, used by the invite and direct tabs.
	/// </summary>
	private static PanelContainer Briefing(string title, string text)
	{
		var card = new PanelContainer();
		card.AddThemeStyleboxOverride("panel", UiKit.GlassPill(alpha: 0.28f));
		var inner = new VBoxContainer();
		inner.AddThemeConstantOverride("separation", 6);
		card.AddChild(inner);

		var heading = new Label { Text = title };
		if (UiKit.FontConsole is { } font) heading.AddThemeFontOverride("font", font);
		heading.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
		heading.AddThemeColorOverride("font_color", UiKit.Gold);
		inner.AddChild(heading);

		var body = UiKit.Text(text, UiKit.Dim, 12);
		body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		inner.AddChild(body);
		return card;
	}

	/// <summary>
	/// Shows one panel, highlights its button, sets the header texts and clears the status. On the
	/// browser tab it also fetches at once. animate is false only for the first call, in
	/// BuildScreen.
	/// </summary>
	private void ShowTab(Tab tab, bool animate = true)
	{
		_tab = tab;
		for (int i = 0; i < _tabPanels.Length; ++i)
		{
			_tabPanels[i].Visible = i == (int)tab;
			_tabButtons[i].SetActive(i == (int)tab, animate);
		}

		(_categoryTitle.Text, _categoryDescription.Text) = tab switch
		{
			Tab.Browser => ("SERVER BROWSER", "PUBLIC LIST AND LOCAL NETWORK"),
			Tab.Invite  => ("INVITE CODE", "JOIN A LISTED SERVER BY ITS CODE"),
			_           => ("DIRECT IP GATEWAY", "ENTER TARGET HOST TELEMETRY COORDINATES"),
		};
		SetStatus(string.Empty);
		if (tab == Tab.Browser) Refresh();
	}

	// - Filling the list

	private async void Refresh()
	{
		_refreshIn = AutoRefreshInterval;
		if (_fetching) return; // one request at a time, however quickly the button is hammered
		_fetching = true;
		SetStatus("Fetching the server list…");

		var (listed, error) = await MasterServer.FetchAsync();
		// The screen can close while the request is out, and its nodes must not be touched then.
		if (!IsInstanceValid(this) || !IsInsideTree()) return;

		_fetching = false;
		_listError = error;
		// A failed fetch leaves the last good list in place rather than emptying the browser.
		if (listed is not null) _listed = listed;
		RebuildRows();
	}

	// Merges the master server list with the LAN listener: a server both of them have seen
	// becomes one row rather than two rows pointing at the same machine.
	private void RebuildRows()
	{
		_rows.Clear();

		// LAN servers with an empty listing id are never matched and always get their own row. If
		// two share an id, the last one wins.
		IReadOnlyCollection<LanServer> lan = _lan?.Servers ?? System.Array.Empty<LanServer>();
		var lanById = new Dictionary<string, LanServer>(System.StringComparer.OrdinalIgnoreCase);
		foreach (var server in lan)
			if (server.ListingId.Length > 0) lanById[server.ListingId] = server;

		var inList = new HashSet<LanServer>();
		foreach (var entry in _listed)
		{
			LanServer local = lanById.TryGetValue(entry.Id, out var l) ? l : null;
			if (local is not null) inList.Add(local);

			_rows["ms:" + entry.Id] = new Row(
				Key: "ms:" + entry.Id,
				Name: entry.Name,
				Players: entry.CurrentPlayers,
				MaxPlayers: entry.MaxPlayers,
				// A listed server also heard on the local network shows as LAN.
				Where: local is not null ? "LAN" : "Online",
				// The local listener's code wins over the listing's.
				InviteCode: local?.InviteCode ?? entry.InviteCode,
				Passworded: entry.Passworded || (local?.Passworded ?? false),
				Compatible: entry.Compatible,
				ProtocolVersion: entry.ProtocolVersion,
				ListedId: entry.Id,
				LanHost: local?.Host, LanPort: local?.Port ?? 0,
				Maintenance: entry.Maintenance || (local?.Maintenance ?? false),
				Features: entry.Features,
				Country: entry.Country,
				Address: entry.Address,
				Official: entry.Official,
				ListKey: entry.Key,
				Favourite: false);
		}

		foreach (var lan1 in lan)
		{
			// Skips the LAN servers already merged into a listed row above.
			if (inList.Contains(lan1)) continue;

			string key = $"lan:{lan1.Host}:{lan1.Port}";
			_rows[key] = new Row(
				Key: key,
				Name: lan1.Name,
				Players: lan1.CurrentPlayers,
				MaxPlayers: lan1.MaxPlayers,
				Where: "LAN",
				InviteCode: lan1.InviteCode,
				Passworded: lan1.Passworded,
				Compatible: lan1.Compatible,
				ProtocolVersion: lan1.ProtocolVersion,
				ListedId: null,
				LanHost: lan1.Host, LanPort: lan1.Port,
				Maintenance: lan1.Maintenance,
				Address: $"{lan1.Host}:{lan1.Port}");
		}

		// Favourites must be marked before FillTree sorts them to the top, and pings start only
		// once the rows exist.
		MarkFavourites();
		FillTree();
		TriggerPings();
	}

	// - Server browser favourites

	// Marks the rows that are saved favourites, and adds a row for each favourite
	// that is not online right now.
	private void MarkFavourites()
	{
		var favourites = FavouriteServers.Local;
		var used = new HashSet<FavouriteServer>();
		bool moved = false;

		// Iterates a copy because matching rows are replaced in _rows inside the loop.
		foreach (var row in _rows.Values.ToList())
		{
			moved |= favourites.Refresh(row.ListKey, row.InviteCode, row.LanAddress, row.Name);
			var saved = favourites.Find(row.ListKey, row.InviteCode, row.LanAddress);
			if (saved is not null)
			{
				used.Add(saved);
				_rows[row.Key] = row with { Favourite = true };
			}
		}

		// Save the favourites when refreshing them changed anything.
		if (moved) FavouriteServers.SaveLocal();

		for (int i = 0; i < favourites.Items.Count; i++)
		{
			var favourite = favourites.Items[i];
			if (used.Contains(favourite)) continue;
			// OnRowMenu reads the index back out of this key. It stays valid because every change
			// to the favourites calls RebuildRows.
			string key = $"fav:{i}";
			_rows[key] = new Row(
				Key: key,
				Name: favourite.Name.Length > 0 ? favourite.Name : "Favourite server",
				Players: 0, MaxPlayers: 0, Where: string.Empty,
				InviteCode: favourite.InviteCode,
				Passworded: false, Compatible: true, ProtocolVersion: 0,
				ListedId: null, LanHost: null, LanPort: 0,
				ListKey: favourite.Key,
				Favourite: true, Listed: false);
		}
	}

	/// <summary>
	/// On a right-click over a row, opens a one-item menu to add that row to favourites or remove
	/// it. Adding is disabled when the row has no list key, invite code or LAN address to save it
	/// by. The tree-local click position is turned into canvas coordinates to place the menu. The
	/// event is accepted so the tree does not also handle it.
	/// </summary>
	private void OnTreeInput(InputEvent @event)
	{
		if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } click) return;
		string key = _tree.GetItemAtPosition(click.Position)?.GetMetadata(0).AsString();
		if (key is null || !_rows.TryGetValue(key, out var row)) return;

		if (_rowMenu is null)
		{
			_rowMenu = new PopupMenu { Name = "ServerMenu" };
			_rowMenu.IdPressed += OnRowMenu;
			AddChild(_rowMenu);
		}

		_rowMenuKey = key;
		_rowMenu.Clear();
		_rowMenu.AddItem(row.Favourite
			? $"Remove {row.Name} from favourites" : $"Add {row.Name} to favourites", id: 0);
		if (!row.Favourite && row.ListKey.Length == 0
			&& row.InviteCode.Length == 0 && row.LanAddress.Length == 0)
			_rowMenu.SetItemDisabled(0, true);
		_rowMenu.Popup(new Rect2I((Vector2I)(_tree.GetGlobalTransformWithCanvas() * click.Position), Vector2I.Zero));
		_tree.AcceptEvent();
	}

	/// <summary>
	/// For an unlisted favourite row, the index is read from its key after the four-character
	/// "fav:" prefix, and the item is removed by the saved item's own identifiers. Other favourites
	/// are removed by the row's identifiers, and non-favourites are added. The change is saved, and
	/// RebuildRows updates the stars and the "fav:" rows.
	/// </summary>
	private void OnRowMenu(long id)
	{
		if (id != 0 || _rowMenuKey is null || !_rows.TryGetValue(_rowMenuKey, out var row)) return;
		var favourites = FavouriteServers.Local;
		if (!row.Listed && int.TryParse(row.Key.AsSpan(4), out int index) && index < favourites.Items.Count)
		{
			var item = favourites.Items[index];
			favourites.Remove(item.Key, item.InviteCode, item.LanAddress);
		}
		else if (row.Favourite) favourites.Remove(row.ListKey, row.InviteCode, row.LanAddress);
		else favourites.Add(row.ListKey, row.InviteCode, row.LanAddress, row.Name);
		FavouriteServers.SaveLocal();
		RebuildRows();
	}

	/// <summary>
	/// Only joinable rows are selectable, and FillTree clears the key when that row is no longer
	/// shown.
	/// </summary>
	private void OnRowSelected() => _selectedKey = _tree.GetSelected()?.GetMetadata(0).AsString();

	/// <summary>
	/// Clears and rebuilds every item from _rows. Rows are filtered by the favourites toggle,
	/// sorted, then filtered by the search words. Each word must appear, ignoring case, in the
	/// name, where, country code, country label, invite code, raw features or feature words.
	/// Example: "winter sweden" keeps a row whose features contain season=winter and whose country
	/// is SE.
	/// </summary>
	private void FillTree()
	{
		_tree.Clear();
		var root = _tree.CreateItem();

		string filter = _search.Text.Trim();
		// A null separator list splits on any whitespace.
		string[] filterWords = filter.Length > 0
			? filter.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries) : [];

		TreeItem selecting = null;
		int shown = 0;
		// Favourites first, then listed, compatible, not in maintenance and official
		// servers; the chosen column, ascending or descending, decides the rest.
		var rows = (from row in _rows.Values
					where !_favouritesOnly.ButtonPressed || row.Favourite
					orderby row.Favourite descending, row.Listed descending,
							row.Compatible descending, row.Maintenance ascending, row.Official descending select row);
		// ThenBy keeps the fixed groups in front of the chosen column, and ties fall back to the
		// name, ignoring case. In the where column, LAN rows get the key "0", which sorts before
		// any country code, and rows with no country sort as "Online". Column 0 is never chosen,
		// so the default arm only repeats ascending ping.
		rows = _sortColumn switch
		{
			1 => _sortAscending ? rows.ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
								: rows.ThenByDescending(r => r.Name, System.StringComparer.OrdinalIgnoreCase),
			2 => _sortAscending ? rows.ThenBy(r => r.Features.Length).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
								: rows.ThenByDescending(r => r.Features.Length).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase),
			3 => _sortAscending ? rows.ThenBy(r => r.Players).ThenBy(r => r.MaxPlayers).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
								: rows.ThenByDescending(r => r.Players).ThenByDescending(r => r.MaxPlayers).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase),
			4 => _sortAscending ? rows.ThenBy(r => r.LanHost != null ? "0" : (r.Country.Length > 0 ? r.Country : "Online")).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
								: rows.ThenByDescending(r => r.LanHost != null ? "0" : (r.Country.Length > 0 ? r.Country : "Online")).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase),
			5 => _sortAscending ? rows.ThenBy(r => GetPingSortKey(r, ascending: true)).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
								: rows.ThenBy(r => GetPingSortKey(r, ascending: false)).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase),
			_ => rows.ThenBy(r => GetPingSortKey(r, ascending: true)).ThenBy(r => r.Name, System.StringComparer.OrdinalIgnoreCase)
		};

		foreach (var row in rows)
		{
			// Computed before the search so that words in the label and tooltip can match.
			string countryText = CountryLabel(row.Country);
			var (icon, tooltip) = FormatFeatures(row.Features, row.Official);

			if (filterWords.Length > 0)
			{
				bool match = true;
				foreach (string w in filterWords)
				{
					if (!row.Name.Contains(w, System.StringComparison.OrdinalIgnoreCase) &&
						!row.Where.Contains(w, System.StringComparison.OrdinalIgnoreCase) &&
						!row.Country.Contains(w, System.StringComparison.OrdinalIgnoreCase) &&
						!countryText.Contains(w, System.StringComparison.OrdinalIgnoreCase) &&
						!row.InviteCode.Contains(w, System.StringComparison.OrdinalIgnoreCase) &&
						!row.Features.Contains(w, System.StringComparison.OrdinalIgnoreCase) &&
						!tooltip.Contains(w, System.StringComparison.OrdinalIgnoreCase))
					{
						match = false;
						break;
					}
				}
				if (!match) continue;
			}

			var item = _tree.CreateItem(root);

			item.SetText(0, row.Favourite ? "★" : string.Empty);
			item.SetTextAlignment(0, HorizontalAlignment.Center);
			item.SetCustomColor(0, UiKit.Gold);
			item.SetTooltipText(0, row.Favourite ? "Favourite. Right-click to remove it from favourites" : "Right-click to add it to favourites");

			// A lock or an open lock goes before the name. The suffix names the first of these
			// that applies: not listed, incompatible, in maintenance.
			item.SetText(1, (row.Passworded ? "🔒 " : "🔓 ") + row.Name
				+ (!row.Listed ? "  (not listed)"
					: !row.Compatible ? "  (incompatible)"
					: row.Maintenance ? "  (in maintenance)"
					: string.Empty));

			item.SetText(2, icon);
			if (tooltip.Length > 0) item.SetTooltipText(2, tooltip);

			// Unlisted favourites show a dash. A maximum of zero or less shows only the player
			// count.
			item.SetText(3, row.Listed
				? (row.MaxPlayers > 0 ? $"{row.Players}/{row.MaxPlayers}" : row.Players.ToString())
				: "–");

			// May start a flag download and return null. The text-only branch then shows LAN, the
			// country code or Online until FlagsUpdated redraws the tree.
			var flagTex = GetFlagTexture(row.Country);
			if (flagTex != null)
			{
				item.SetIcon(4, flagTex);
				item.SetIconMaxWidth(4, 24);
				item.SetText(4, row.LanHost != null ? "LAN" : (!string.IsNullOrEmpty(row.Country) ? row.Country : string.Empty));
			}
			else
			{
				item.SetIcon(4, null);
				item.SetText(4, !row.Listed ? "–" : row.LanHost != null ? "LAN" : (!string.IsNullOrEmpty(row.Country) ? row.Country : "Online"));
			}

			if (countryText.Length > 0) item.SetTooltipText(4, row.LanHost != null ? "Local Network · " + countryText : countryText);
			else if (row.LanHost != null) item.SetTooltipText(4, "Local Network");

			// TriggerPings skips incompatible rows, and unlisted favourites have no host to ping,
			// so neither row waits for a result.
			if (!row.Listed)
			{
				item.SetText(5, "⚪ --");
			}
			else if (!row.Compatible)
			{
				item.SetText(5, "⚪ n/a");
				item.SetTooltipText(5, "Incompatible version — ping not measured");
			}
			else if (PingCache.TryGetValue(row.Key, out var cachedPing))
			{
				var (txt, pingTooltip) = FormatPing(cachedPing.rtt);
				item.SetText(5, txt);
				item.SetTooltipText(5, pingTooltip);
			}
			else
			{
				item.SetText(5, "⚪ …");
				item.SetTooltipText(5, "Measuring ping…");
			}

			// Selection, the right-click menu and Connect all find the row through this key in
			// column 0.
			item.SetMetadata(0, row.Key);

			if (!row.Joinable)
			{
				// Greyed and unselectable still says which servers exist,
				// which is most of the point of a browser.
				for (int column = 0; column < ColumnCount; ++column)
				{
					item.SetCustomColor(column, UiKit.Dim * 0.75f);
					item.SetSelectable(column, false);
					// On every column this tooltip replaces the ones set above, so the reason is
					// shown wherever the pointer is.
					item.SetTooltipText(column, VersionNote(row));
				}
			}

			// The earlier pick is restored only if it is still shown and joinable. Otherwise it is
			// forgotten, and Connect asks for a new pick.
			if (row.Key == _selectedKey && row.Joinable) selecting = item;
			shown++;
		}

		if (selecting is not null) selecting.Select(0);
		else _selectedKey = null;

		// A fetch or a lookup in progress owns the status line.
		if (_busy || _fetching) return;
		// A list error is shown ahead of the server count, even when LAN rows fill the list.
		if (_listError.Length > 0)
			SetStatus(_listError + " Showing LAN servers only.", bad: true);
		else if (shown == 0)
			SetStatus(_favouritesOnly.ButtonPressed
				? "No favourite servers yet. Right-click a server in the list to add it."
				: "No servers found. Host one from Worlds, or use an invite code or direct connect.");
		else
			SetStatus($"{shown} server{(shown == 1 ? "" : "s")}. Double-click one to join, right-click to add it to favourites.");
	}

	/// <summary>
	/// Explains why a row cannot be joined. It is used as the row's tooltip and, with a full stop
	/// added, as the status when Connect is tried on it.
	/// </summary>
	private static string VersionNote(Row row)
	{
		if (!row.Listed)
			return "This favourite is not on the server list right now: it is switched off, or cannot be reached from the internet";
		if (!row.Compatible || !row.Maintenance)
			return "Server runs a different version of Zalteno; both need the latest update to play together";
		return "Server is down for maintenance, installing an update. Try again in a few minutes";
	}

	// - Joining

	private void Connect()
	{
		if (_busy) return;
		switch (_tab)
		{
			case Tab.Browser: ConnectToSelected(); break;
			case Tab.Invite:  ConnectByInvite();   break;
			default:          ConnectDirect();     break;
		}
	}

	/// <summary>
	/// Checks, in order, that a row is picked, that it is joinable, that a password is typed if the
	/// server needs one, and that the player is signed in for an official server. LAN rows join
	/// their host and port directly. Listed rows are first looked up by listing id with Connect
	/// disabled, then joined under the returned name, or the row's name if that is empty.
	/// </summary>
	private async void ConnectToSelected()
	{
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
		if (row.Passworded && _password.Text.Length == 0)
		{
			SetStatus(row.Name + " needs a password.", bad: true);
			_password.GrabFocus();
			return;
		}
		if (row.Official && !PlayerLogin.SignedIn)
		{
			SetStatus(row.Name + " is an official server: sign in first (main menu → ACCOUNT).", bad: true);
			return;
		}

		if (row.LanHost is not null)
		{
			Join(row.LanHost, row.LanPort, row.Name, row.Official);
			return;
		}

		SetBusy(true, "Looking up " + row.Name + "…");
		var (resolved, error) = await MasterServer.ResolveAsync(row.ListedId);
		// Stops here, before touching any node, if the screen closed during the lookup.
		if (!IsInstanceValid(this) || !IsInsideTree()) return;
		SetBusy(false);

		if (resolved is null)
		{
			SetStatus($"Could not reach {row.Name}: {error} Try refreshing.", bad: true);
			return;
		}
		Join(resolved.Value.Host, resolved.Value.Port,
			resolved.Value.Name.Length > 0 ? resolved.Value.Name : row.Name, row.Official);
	}

	/// <summary>
	/// An empty result from normalising means the text was not a code. A LAN server whose invite
	/// code equals the normalised code exactly is joined directly; otherwise the master server
	/// resolves it. An error mentioning "no longer listed" is reworded around the code, and other
	/// errors are shown as given.
	/// </summary>
	private async void ConnectByInvite()
	{
		string code = MasterServer.NormaliseInviteCode(_invite.Text);
		if (code.Length == 0)
		{
			SetStatus("Invite codes are six characters, like K7M-2QP.", bad: true);
			return;
		}

		// A server with this code on the local network is joined directly,
		// without asking the master server.
		var onLan = _lan?.Servers.FirstOrDefault(server => server.InviteCode == code);
		if (onLan is not null)
		{
			Join(onLan.Host, onLan.Port, onLan.Name);
			return;
		}

		SetBusy(true, $"Looking up {code}…");
		var (resolved, error) = await MasterServer.ResolveInviteAsync(code);
		if (!IsInstanceValid(this) || !IsInsideTree()) return;
		SetBusy(false);

		if (resolved is null)
		{
			SetStatus(error.Contains("no longer listed")
				? $"No server is using {code} right now." : error, bad: true);
			return;
		}
		Join(resolved.Value.Host, resolved.Value.Port, resolved.Value.Name);
	}

	/// <summary>
	/// An empty address means the loopback address, and a port that is unparsable or outside 1 to
	/// 65535 falls back to NetProtocol.DefaultPort. An address with exactly one colon, or one
	/// starting with '[', is tried as host:port, so "myhost:28000" splits into its two parts. A
	/// bare IPv6 address with several colons is left alone. Whatever is used is saved as the
	/// default for next time.
	/// </summary>
	private void ConnectDirect()
	{
		string host = _address.Text.Trim();
		if (host.Length == 0) host = "127.0.0.1";
		int port = int.TryParse(_port.Text, out var typed) && typed is > 0 and < 65536
			? typed : NetProtocol.DefaultPort;
		if (host.Count(c => c == ':') == 1 || host.StartsWith('['))
		{
			if (MasterServer.TrySplitAddress(host, out string splitHost, out int splitPort))
			{
				host = splitHost;
				port = splitPort;
			}
		}
		GameSettings.LastJoinAddress = host;
		GameSettings.HostPort = port;
		GameSettings.Save();
		Join(host, port);
	}

	/// <summary>
	/// Builds the request with the typed password and the selected character. Invite and direct
	/// joins pass official as false, so only browser rows can be routed to OnNeedsOfficial.
	/// </summary>
	private void Join(string address, int port, string name = "", bool official = false)
	{
		var request = new SessionRequest
		{
			Role = SessionRole.Join,
			Address = address,
			ServerName = name,
			Port = port,
			Password = _password.Text,
			LocalCharacter = CharacterStore.Selected,
		};
		// Official servers need a character that may play on them.
		if (official && !CharacterStore.CanPlayOfficial(request.LocalCharacter))
		{
			OnNeedsOfficial(request);
			return;
		}
		OnJoin(request);
	}

	// - Status

	private void SetBusy(bool busy, string message = "")
	{
		_busy = busy;
		_connect.Disabled = busy;
		if (message.Length > 0) SetStatus(message);
	}

	private void SetStatus(string text, bool bad = false)
	{
		_status.Text = text;
		_status.AddThemeColorOverride("font_color", bad ? UiKit.Bad : UiKit.Dim);
	}

	private enum Tab { Browser, Invite, Direct }
}
