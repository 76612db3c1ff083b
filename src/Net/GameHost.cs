using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Zalteno.Core.Items;
using Zalteno.Core.Server;
using Zalteno.Core.Stats;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Net;

/// <summary>
/// The authority side of a hosted game: the process that owns the world, admits
/// peers, and keeps their survivors on record.
///
/// <para>Joining goes: peer connects -> challenge (nonce, plus whether a password
/// is required) -> client sends name/character/body and the password proof ->
/// host admits and waits for the client to build its world -> host sends the
/// existing world and spawns the player where the island remembers them. Names
/// and characters are sanitised, the handshake and the world load time out,
/// repeated wrong passwords lock the address out for a while, and the server
/// caps its players.</para>
/// </summary>
public sealed partial class GameHost : Node
{
	private const string AccountNeededMessage = "This is an official server: sign in to your Zalteno account first (main menu → ACCOUNT).";
	private const double HandshakeTimeout = 15.0;
	private const double WorldLoadTimeout = 600.0;
	public const string PasswordNeededMessage = "This server needs a password.";
	public const string WrongPasswordMessage = "Wrong password.";
	private const int MaxPasswordStrikes = 5;
	private const ulong StrikeWindowMs = 60000UL;
	private const ulong LockoutMs = 300000UL;
	public const string MaintenanceMessage = "The server is down for maintenance (installing an update). Try again in a few minutes.";
	private const double ShutdownSaveSeconds = 8.0;
	public const string OfficialConflictMessage = "Your survivor was saved by another official server meanwhile. Join again to carry on from there.";

	public required GameSession Session { get; init; }

	private readonly Dictionary<long, PlayerSession> _players = new();

	// Connected but not yet finished: no name or body until the handshake is complete.
	private readonly Dictionary<long, PendingPeer> _pending = new();
	// Admitted (name and body on record) but still building their world.
	private readonly Dictionary<long, (PlayerSession Player, ulong JoinedAtMs)> _loading = new();
	// Joining, but first asking the official master whether their account and ticket are genuine.
	private readonly Dictionary<long, PlayerSession> _verifying = new();

	// Password guessing, counted per address for a while. Five wrong passwords inside a
	// minute lock the address out for five minutes.
	private readonly Dictionary<string, PasswordStrikes> _strikes = new();
	private sealed class PasswordStrikes
	{
		public int Count;
		public ulong FirstAtMs;
		public ulong LockedUntilMs;
	}
	private sealed record PendingPeer(string Nonce, string Address, ulong ConnectedAtMs);

	public IReadOnlyCollection<PlayerSession> Players => _players.Values;
	public int HumanPlayerCount => _players.Values.Count(p => !p.IsBot);
	/// <summary>Human players plus anyone still joining: what counts against the cap.</summary>
	public int HumansAndJoining => HumanPlayerCount + _loading.Count + _verifying.Count;
	public ulong StartedAtMs { get; } = Time.GetTicksMsec();
	public double UptimeSeconds => (Time.GetTicksMsec() - StartedAtMs) / 1000.0;
	public ConsoleCommands Commands { get; } = new(static () => { });

	/// <summary>The accounts on this server allowed to use the operator commands.</summary>
	public OperatorList Operators { get; private set; } = null!;

	/// <summary>True for this machine in a listen server; everyone else is looked up in the operator list.</summary>
	public bool IsOperator(PlayerSession player) => player.IsLocalHost || Operators.Contains(player.PlayerId);

	private int _spawnCursor;
	private PlayerStore? _store;
	private double _captureIn = CaptureInterval;
	private const double CaptureInterval = 15.0;
	/// <summary>How far above the ground a saved body found below it is put back.</summary>
	private const float RestoreClearance = 0.5f;

	public override void _Ready()
	{
		Operators = OperatorList.Load();
		// Without a runtime there is no island store, and every store-backed lookup here answers
		// nothing.
		if (Session.Runtime == null)
			return;
		_store = PlayerStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
		if (_store.Count > 0)
			GD.Print($"[host] this world remembers {_store.Count} player(s)");
	}

	private bool _warnedUnlisted;

	public override void _Process(double delta)
	{
		ExpireHandshakes();
		ExpireWorldLoads();
		Operators.Poll(delta);
		TellOperatorChanges();
		CheckIdlePlayers(delta);
		SaveOfficialProgress(delta);
		if (_store == null)
			return;
		_captureIn -= delta;
		if (_captureIn > 0.0)
			return;
		// The island is captured and saved every 15 seconds.
		_captureIn = CaptureInterval;
		CaptureEveryone();
		_store.Save();
	}

	/// <summary>
	/// Tells each player, as the operator list changes, whether they still are
	/// one: a grant or a removal shows or hides the menu's operator items without
	/// anyone reconnecting.
	/// </summary>
	private void TellOperatorChanges()
	{
		foreach (var player in _players.Values.Where(p => !p.IsLocalHost && !p.IsBot))
		{
			var operator_ = IsOperator(player);
			// Sent only on a change.
			if (player.ToldOperator == operator_)
				continue;
			player.ToldOperator = operator_;
			Session.SendOperatorStatus(player.PeerId, operator_);
		}
	}

	public override void _Notification(int what)
	{
		if (what == NotificationWMCloseRequest)
		{
			CaptureEveryone();
			_store?.Save();
		}
	}

	/// <summary>
	/// Saves what was last captured; no fresh capture happens here.
	/// </summary>
	public override void _ExitTree() => _store?.Save();

	public bool TryGetPlayer(long peerId, [NotNullWhen(true)] out PlayerSession player) => _players.TryGetValue(peerId, out player!);

	/// <summary>Where this player returns when they die, if a point is on record.</summary>
	public Vector3? RespawnOf(long peerId) => _store != null && TryGetPlayer(peerId, out var p) && _store.TryGetRespawn(p.PlayerId, p.CharacterId, out var point) ? point : null;

	public int SavedTeamOf(PlayerSession player) => _store != null && _store.TryGetTeam(player.PlayerId, player.CharacterId, out var team) ? team : 0;
	public void SaveTeam(PlayerSession player, int team) { _store?.SetTeam(player.PlayerId, player.CharacterId, team); }

	/// <summary>Re-binds where this player returns when they die to a point they name themselves.
	/// Stored per survivor on the island.</summary>
	public bool BindRespawn(long peerId, Vector3 point) => _store != null && TryGetPlayer(peerId, out var p) && _store.SetRespawn(p.PlayerId, p.CharacterId, point);

	/// <summary>A survivor with a respawn point recorded respawns beside the piece there, provided it
	/// still stands. Returns true with the open ground just beside it; false (with
	/// <paramref name="lost"/> for whether a recorded piece had gone and been cleared) otherwise.</summary>
	public bool TryCampfireRespawn(long peerId, out Vector3 spawn, out bool lost)
	{
		spawn = Vector3.Zero; lost = false;
		if (_store == null || !TryGetPlayer(peerId, out var p) || !_store.TryGetRespawn(p.PlayerId, p.CharacterId, out var point))
			return false;
		var field = BuildField.Current;
		// Looks within one unit of the recorded point.
		var fire = field?.RespawnPieceNear(point, 1f);
		if (fire != null) { spawn = field!.SpotBeside(fire, Session.Runtime); return true; }
		// A vanished piece clears the record, so lost is reported once and later deaths skip the
		// lookup.
		_store.SetRespawn(p.PlayerId, p.CharacterId, null);
		lost = true;
		return false;
	}

	public PlayerSession? Resolve(string token)
	{
		// A numeric token is tried as a peer id first. Names match without regard to case, and the
		// first match wins.
		if (long.TryParse(token, out var id) && _players.TryGetValue(id, out var byId))
			return byId;
		return _players.Values.FirstOrDefault(p => string.Equals(p.DisplayName, token, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Spawns a loot pile at each authored item marker. A marker that asks for an
	/// item nobody has is reported rather than papered over.
	/// </summary>
	public void SpawnWorldItems()
	{
		var placed = 0;
		foreach (var marker in GetTree().GetNodesInGroup("item_spawn").OfType<Node3D>())
		{
			var id = marker.HasMeta("item") ? marker.GetMeta("item").AsString() : string.Empty;
			var count = marker.HasMeta("count") ? marker.GetMeta("count").AsInt32() : 1;
			if (!ItemDatabase.Has(id))
			{
				GD.PrintErr($"[host] {marker.Name} asks for unknown item '{id}'.");
				continue;
			}
			// A count below 1 is raised to 1.
			Session.Drops.ServerSpawn(new ItemStack(id, Mathf.Max(1, count)), marker.GlobalPosition, Vector3.Zero, Vector3.Zero);
			placed++;
		}
		if (placed > 0)
			GD.Print($"[host] placed {placed} loot piles from the world's markers");
	}

	/// <summary>
	/// The host's own player goes through the same sanitisation as everyone
	/// else but is admitted locally, without a handshake.
	/// </summary>
	public void AdmitLocalHostPlayer(string playerId, CharacterProfile character, Godot.Collections.Dictionary? bag)
	{
		// Peer id 1 is the server's own id in Godot's multiplayer API.
		var player = new PlayerSession
		{
			PeerId = 1,
			DisplayName = CharacterProfile.SanitiseName(character.Name),
			Body = character.Body,
			Look = character.Look.Sanitised(),
			PlayerId = CleanId(playerId),
			CharacterId = CleanId(character.Id),
			ClaimedBag = bag,
			LatestStats = CharacterStatsStore.Load(CleanId(playerId), CleanId(character.Id)),
		};
		_players[player.PeerId] = player;
		SpawnInWorld(player);
	}

	public void OnPeerConnected(long peerId)
	{
		// Too many wrong passwords from here: turn the connection away without a
		// challenge, so nothing is offered to work on.
		var address = NetworkService.Instance.AddressOf(peerId);
		// Checked before anything is pending, so a locked address gets no nonce.
		if (IsLockedOut(address))
		{
			Reject(peerId, "Too many wrong passwords from your address. Try again in a few minutes.");
			return;
		}

		var nonce = JoinPassword.NewNonce();
		_pending[peerId] = new PendingPeer(nonce, address, Time.GetTicksMsec());
		Session.SendJoinChallenge(peerId, nonce, Session.PasswordRequired, TicketServer);
	}

	/// <summary>
	/// The server the join must be proven against. Empty unless this is officially
	/// hosted and listed - and then complained about once, because accounts are
	/// waived with no warning otherwise and nobody would ever find out why.
	/// </summary>
	private string TicketServer
	{
		get
		{
			if (!OfficialServer.Configured)
				return string.Empty;
			var listing = Session.Listing;
			// Only a public listing's invite code counts.
			var code = listing is { Public: true } ? listing.InviteCode : string.Empty;
			if (code.Length == 0 && !_warnedUnlisted)
			{
				_warnedUnlisted = true;
				GD.PrintErr("[official] credentials are set but the server is not listed: join tickets cannot be checked, so accounts are not required.");
			}
			return code;
		}
	}

	public void OnPeerDisconnected(long peerId)
	{
		_pending.Remove(peerId);
		_verifying.Remove(peerId);
		if (_loading.Remove(peerId, out var stillLoading))
			GD.Print($"[host] {stillLoading.Player.DisplayName} (peer {peerId}) left while building the world.");
		if (!_players.TryGetValue(peerId, out var player))
			return;
		// Captured and saved officially before removal, while the body can still be read.
		Capture(player);
		SaveOfficialOnLeave(player);
		var stats = player.StatsToReport;
		if (stats != null && !string.IsNullOrEmpty(player.PlayerId) && !string.IsNullOrEmpty(player.CharacterId))
			MasterServer.ReportStatsAsync(Session.SessionName, Session.Listing?.InviteCode ?? string.Empty, player.PlayerId, player.DisplayName, player.CharacterId, player.DisplayName, stats, player.StatsServerCounted);
		_players.Remove(peerId);
		_store?.Save();
		Session.DespawnPlayerEverywhere(peerId);
		Session.BroadcastChat("*", player.DisplayName + " left the game.");
		GD.Print($"[host] {player.DisplayName} (peer {peerId}) disconnected.");
	}

	public void HandleJoinRequest(long peerId, int protocolVersion, string name, int body, string playerId, string characterId, string look, Godot.Collections.Dictionary bag, string proof, string ticket = "")
	{
		if (_players.ContainsKey(peerId) || _loading.ContainsKey(peerId))
			return;
		if (_verifying.ContainsKey(peerId))
			return; // one question to the master at a time
		// Taking the pending entry spends the nonce. Any later request from this peer is ignored,
		// so a rejected joiner must connect again for a new challenge.
		if (!_pending.Remove(peerId, out var pending))
			return; // asked for nothing this host issued

		if (protocolVersion != NetProtocol.Version)
		{
			Reject(peerId, $"Version mismatch: the server speaks protocol {NetProtocol.Version}, you speak {protocolVersion}.");
			return;
		}
		if (Session.InMaintenance)
		{
			Reject(peerId, MaintenanceMessage);
			return;
		}
		// An empty proof also counts as a strike. The password is checked before the player cap,
		// so a full server still records guesses.
		if (Session.PasswordRequired && !Session.CheckPassword(pending.Nonce, proof))
		{
			NoteFailedPassword(pending.Address);
			Reject(peerId, proof.Length == 0 ? PasswordNeededMessage : WrongPasswordMessage);
			return;
		}
		// Peers still loading or being verified hold slots too, so joins in flight cannot push
		// past the cap. Bots never count.
		if (HumansAndJoining >= Session.MaxPlayers)
		{
			Reject(peerId, $"The server is full ({Session.MaxPlayers} players).");
			return;
		}

		// The client's number is cast unchecked; any value outside the enum becomes Male below.
		var bodyKind = (BodyType)body;
		var player = new PlayerSession
		{
			PeerId = peerId,
			DisplayName = UniqueName(CharacterProfile.SanitiseName(name)),
			Body = Enum.IsDefined(bodyKind) ? bodyKind : BodyType.Male,
			Look = Actor.Body.Appearance.FromWire(GameSession.Sanitise(look, 256), Enum.IsDefined(bodyKind) ? bodyKind : BodyType.Male),
			PlayerId = CleanId(playerId),
			CharacterId = CleanId(characterId),
			ClaimedBag = bag,
		};

		// On an official server an account join counts only with a live
		// join ticket, which the master issued to the matching account and
		// character. An unsigned-in player has no account to prove and is
		// turned away at the door rather than playing unsaved.
		if (TicketServer.Length > 0)
		{
			if (ticket.Length == 0)
			{
				Reject(peerId, AccountNeededMessage);
				return;
			}
			// Registered before the async check starts, so a disconnect meanwhile removes it, and
			// the check looks for that when it resumes.
			_verifying[peerId] = player;
			VerifyTicketThenAdmit(peerId, ticket);
			return;
		}
		Admit(peerId, player);
	}

	/// <summary>Asks the master who this ticket is for and only then admits.</summary>
	private async void VerifyTicketThenAdmit(long peerId, string ticket)
	{
		var (token, tokenError) = await OfficialServer.AccessTokenAsync();
		RedeemedTicket? redeemed = null;
		var reason = tokenError;
		if (token.Length > 0)
			(redeemed, reason) = await MasterServer.RedeemJoinTicketAsync(ticket, NetworkService.Instance.Port, token);
		// Both awaits may outlive the node or the joiner, and either absence ends the join
		// quietly.
		if (!GodotObject.IsInstanceValid(this) || !_verifying.Remove(peerId, out var player))
			return; // the server stopped, or the joiner left, while we were asking
		if (redeemed == null)
		{
			GD.Print($"[official] join ticket from peer {peerId} refused: {reason}");
			// No token means the host itself could not get an answer, not that the account was
			// refused, so the message differs.
			Reject(peerId, token.Length == 0
				? "The server cannot check accounts right now. Try again in a minute."
				: "Your account could not be confirmed (" + reason + "). Try joining again.");
			return;
		}
		player.PlayerId = CleanId(redeemed.AccountId);
		player.CharacterId = CleanId(redeemed.CharacterId);
		// The master's record of this character decides what they play as; what
		// the game claimed is checked once more against the game's own rules.
		(player.Body, player.Look) = AccountBody(redeemed, player.Body, player.Look);
		// Made unique again because the master's character name may differ from the name the game
		// claimed.
		player.DisplayName = UniqueName(CharacterProfile.SanitiseName(redeemed.CharacterName.Length > 0 ? redeemed.CharacterName : player.DisplayName));

		// The official save: a second login already holding it, or a save
		// from a newer server, turns this player away.
		var conflict = TakeOfficialProgress(player, redeemed);
		if (conflict.Length > 0)
		{
			GD.Print($"[official] peer {peerId} ({player.CharacterId}) refused: {conflict}");
			Reject(peerId, conflict);
			return;
		}
		GD.Print($"[official] peer {peerId} is account {redeemed.AccountName} ({player.PlayerId}), character {player.CharacterId}");
		Admit(peerId, player);
	}

	/// <summary>
	/// What the master says a character is. While the account has no look on
	/// record, the claimed look stands if the body matches, and the body's
	/// default look otherwise.
	/// </summary>
	internal static (BodyType Body, Actor.Body.Appearance Look) AccountBody(RedeemedTicket redeemed, BodyType claimedBody, Actor.Body.Appearance claimedLook)
	{
		// An undefined body number from the master falls back to the claimed body.
		var body = (BodyType)redeemed.Body;
		if (!Enum.IsDefined(body))
			body = claimedBody;
		// A claimed look stands only for the body it was built for.
		var look = redeemed.LookWire.Length > 0
			? Actor.Body.Appearance.FromWire(GameSession.Sanitise(redeemed.LookWire, 256), body)
			: body == claimedBody ? claimedLook : Actor.Body.Appearance.Default(body);
		return (body, look);
	}

	private void Admit(long peerId, PlayerSession player)
	{
		_loading[peerId] = (player, Time.GetTicksMsec());
		Session.AcceptJoin(peerId);
		GD.Print($"[host] {player.DisplayName} (peer {peerId}) accepted; waiting for its world to load.");
	}

	public void HandleWorldReady(long peerId)
	{
		if (!_loading.Remove(peerId, out var loading))
			return; // never requested, or already joined
		var player = loading.Player;
		player.LastActiveMs = Time.GetTicksMsec();
		_players[peerId] = player;

		Session.SendExistingBodiesTo(peerId, _players.Values);
		Session.SendAwayTo(peerId, _players.Values);
		Session.Drops.SendExistingTo(peerId);
		Session.Animals.SendExistingTo(peerId);
		Session.Buildings.SendExistingTo(peerId);
		Session.Felling.SendExistingTo(peerId);
		Session.Towns.SendExistingTo(peerId);
		Session.Salvage.SendExistingTo(peerId);
		Session.Roots.SendExistingTo(peerId);
		Session.Furniture.SendExistingTo(peerId);
		Session.Stoves.SendExistingTo(peerId);
		Session.Claims.SeenPlayer(player.PlayerId, player.DisplayName);
		Session.Claims.SendExistingTo(peerId);
		Session.Mining.SendExistingTo(peerId);
		Session.Quarry.SendExistingTo(peerId);
		Session.Deposits.SendExistingTo(peerId);
		Session.Berries.SendExistingTo(peerId);
		Session.BushCuts.SendExistingTo(peerId);
		Session.Fires.SendExistingTo(peerId);
		Session.Vehicles.SendExistingTo(peerId);
		Session.Horde.SendExistingTo(peerId);
		// Spawned only after every system's existing state has gone to the joiner.
		SpawnInWorld(player);
		TimeManager.Instance?.SyncToClient(peerId);
		WeatherManager.Instance?.SyncToClient(peerId);
		Session.BroadcastChat("*", player.DisplayName + " joined the game.");
		GD.Print($"[host] {player.DisplayName} (peer {peerId}) joined as player {player.PlayerId}, character {player.CharacterId}.");
		if (IsOperator(player))
		{
			Operators.Seen(player.PlayerId, player.DisplayName);
			Session.SendCommandReply(peerId, "You are an operator on this server: /help lists the commands.");
			GD.Print($"[ops] {player.DisplayName} is an operator.");
		}
	}

	/// <summary>
	/// A player acted: refresh their idle clock and bring them back if they had
	/// gone away for it.
	/// </summary>
	public void NoteActivity(long peerId)
	{
		// Activity arriving after a kick must not bring the player back.
		if (!_players.TryGetValue(peerId, out var player) || player.AfkKicked)
			return;
		player.LastActiveMs = Time.GetTicksMsec();
		player.AfkWarned = false;
		if (player.Away)
		{
			player.Away = false;
			Session.SetAway(peerId, false);
			Session.BroadcastChat("*", player.DisplayName + " is back.");
			GD.Print($"[afk] {player.DisplayName} (peer {peerId}) is back.");
		}
	}

	private double _idleCheckIn = 1.0;

	/// <summary>Once a second, lets each idle player go away, be warned, or be
	/// disconnected, as <see cref="Afk"/> decides. Bots are skipped, and nobody
	/// is disconnected twice.</summary>
	private void CheckIdlePlayers(double delta)
	{
		_idleCheckIn -= delta;
		if (_idleCheckIn > 0.0 || _players.Count == 0)
			return;
		_idleCheckIn = 1.0;
		var now = (long)Godot.Time.GetTicksMsec();
		// Copied because a kick removes the player from the roster mid-loop.
		foreach (var player in _players.Values.ToArray())
		{
			if (player.AfkKicked || player.IsBot)
				continue;
			// Clamped so a last-active stamp later than now gives zero idle seconds rather than a
			// negative count.
			var idle = (now - Math.Min(now, (long)player.LastActiveMs)) / 1000.0;
			switch (Afk.Next(idle, player.Away, player.AfkWarned, !player.IsLocalHost))
			{
				case Afk.Step.GoAway:
					player.Away = true;
					Session.SetAway(player.PeerId, true);
					Session.BroadcastChat("*", player.DisplayName + " is away.");
					GD.Print($"[afk] {player.DisplayName} (peer {player.PeerId}) is away.");
					break;
				case Afk.Step.Warn:
					player.AfkWarned = true;
					Session.SendCommandReply(player.PeerId, "You have been inactive for 9 minutes. Move or type something, or you will be disconnected in a minute.");
					break;
				case Afk.Step.Kick:
					player.AfkKicked = true;
					GD.Print($"[afk] {player.DisplayName} (peer {player.PeerId}) idle {idle:0} s; disconnected.");
					Session.BroadcastChat("*", player.DisplayName + " was disconnected for being inactive.");
					// Let the ordinary disconnect path do everything a leave does.
					NetworkService.Instance.Disconnect(player.PeerId, "You were disconnected for being inactive for 10 minutes.");
					// A later disconnect callback for this peer finds no player and returns, so
					// the leave runs once.
					OnPeerDisconnected(player.PeerId);
					break;
			}
		}
	}

	public bool Kick(string token, string reason)
	{
		var player = Resolve(token);
		if (player == null || player.IsLocalHost)
			return false;
		NetworkService.Instance.Disconnect(player.PeerId, reason);
		OnPeerDisconnected(player.PeerId);
		return true;
	}

	/// <summary>
	/// Tells everyone they are being put out, then takes them off the
	/// network a moment later. The delay lets the event arrive; the
	/// disconnect that follows is the same path a timeout or a quit takes,
	/// so there is no special shutdown to get wrong.
	/// </summary>
	public void KickEveryone(string reason)
	{
		// Everyone, not just those already built in: a joiner still loading is
		// on the server just as much. They get the reason and then the ordinary
		// disconnect, which frees the slot.
		foreach (var loadingPeer in _loading.Keys.ToArray())
		{
			Session.NotifyKicked(loadingPeer, reason);
			_loading.Remove(loadingPeer);
			// Taken out of loading at once so neither the world-load timeout nor a late ready
			// message acts on them during the half-second wait.
			GetTree().CreateTimer(0.5).Timeout += () => NetworkService.Instance.Disconnect(loadingPeer, reason);
		}
		foreach (var player in _players.Values.ToArray())
		{
			if (player.IsLocalHost)
				continue;
			var peerId = player.PeerId;
			Session.NotifyKicked(peerId, reason);
			GetTree().CreateTimer(0.5).Timeout += () =>
			{
				// A peer that left within the half second was already handled, so the leave never
				// runs twice.
				if (_players.ContainsKey(peerId))
				{
					NetworkService.Instance.Disconnect(peerId, reason);
					OnPeerDisconnected(peerId);
				}
			};
		}
	}

	/// <summary>
	/// Stops hosting: saves everyone, reports their stats when the server is
	/// listed, and disconnects the players, whose clients treat the close like
	/// any other loss of the host. A listen host's local player is left alone.
	/// </summary>
	public void Shutdown()
	{
		// Bodies are captured and saved before anyone is disconnected, while they are still in the
		// tree.
		CaptureEveryone();
		_store?.Save();
		SaveOfficialOnShutdown();
		if (Session.Listing?.Public ?? false)
		{
			List<PlayerStatsReport>? contributions = null;
			foreach (var player in _players.Values)
			{
				var stats = player.StatsToReport;
				if (stats != null && !string.IsNullOrEmpty(player.PlayerId) && !string.IsNullOrEmpty(player.CharacterId))
					(contributions ??= new()).Add(new PlayerStatsReport(player.PlayerId, player.DisplayName, player.CharacterId, player.DisplayName, stats, player.StatsServerCounted));
			}
			if (contributions != null)
				MasterServer.ReportStatsAsync(Session.SessionName, Session.Listing?.InviteCode ?? string.Empty, contributions);
		}
		// No leave path here: capture, saves and stats were done in bulk above.
		foreach (var player in _players.Values.ToArray())
		{
			if (player.IsLocalHost)
				continue;
			NetworkService.Instance.Disconnect(player.PeerId, "The server is shutting down.");
		}
		foreach (var loadingPeer in _loading.Keys.ToArray())
			NetworkService.Instance.Disconnect(loadingPeer, "The server is shutting down.");
		// Cleared after the disconnects so their later callbacks find nobody and do not capture,
		// save or announce a second time. The saves above already covered everyone.
		_players.Clear();
		_loading.Clear();
		_pending.Clear();
	}

	private void ExpireHandshakes()
	{
		if (_pending.Count == 0)
			return;
		var now = Time.GetTicksMsec();
		foreach (var (peerId, pending) in _pending.ToArray())
		{
			// 15 s, or 15000 ms, from connecting.
			if (now - pending.ConnectedAtMs <= HandshakeTimeout * 1000.0)
				continue;
			_pending.Remove(peerId);
			GD.Print($"[host] peer {peerId} never finished the handshake; dropped.");
			NetworkService.Instance.Disconnect(peerId, "The join handshake timed out. Is your game up to date?");
		}
	}

	/// <summary>
	/// Same idea for peers that are admitted but will never confirm: a client
	/// that hung or went away while building the world must not hold a slot
	/// forever or linger in the list.
	/// </summary>
	private void ExpireWorldLoads()
	{
		if (_loading.Count == 0)
			return;
		var now = Time.GetTicksMsec();
		foreach (var (peerId, loading) in _loading.ToArray())
		{
			// Ten minutes, or 600000 ms, from admission.
			if (now - loading.JoinedAtMs <= WorldLoadTimeout * 1000.0)
				continue;
			_loading.Remove(peerId);
			GD.Print($"[host] {loading.Player.DisplayName} (peer {peerId}) never finished loading the world; dropped.");
			NetworkService.Instance.Disconnect(peerId, "Loading the world took too long.");
		}
	}

	/// <summary>
	/// An empty address is never locked out and never counted.
	/// </summary>
	private bool IsLockedOut(string address) =>
		address.Length > 0 && _strikes.TryGetValue(address, out var strikes) && strikes.LockedUntilMs > Time.GetTicksMsec();

	private void NoteFailedPassword(string address)
	{
		if (address.Length == 0)
			return;
		var now = Time.GetTicksMsec();
		// Pruned only at 64 or more addresses, and only entries whose window has passed and that
		// are not locked. While every entry is live the map keeps growing.
		if (_strikes.Count >= 64)
			foreach (var (stale, record) in _strikes.ToArray())
				if (now - record.FirstAtMs > StrikeWindowMs && record.LockedUntilMs <= now)
					_strikes.Remove(stale);
		// A new record starts when there is none or the first strike is more than a minute old.
		// Example: strikes at 0, 20, 40 and 50 s, then one at 70 s, give a count of 1, not a
		// lockout.
		if (!_strikes.TryGetValue(address, out var entry) || now - entry.FirstAtMs > StrikeWindowMs)
			_strikes[address] = entry = new PasswordStrikes { FirstAtMs = now };
		entry.Count++;
		// The fifth strike inside the window locks for five minutes and resets the count, so once
		// the lockout ends the next wrong password starts a new window.
		if (entry.Count >= MaxPasswordStrikes)
		{
			entry.LockedUntilMs = now + LockoutMs;
			entry.Count = 0;
			entry.FirstAtMs = now;
			GD.Print($"[host] {address} locked out for {LockoutMs / 60000} min after {MaxPasswordStrikes} wrong passwords.");
		}
	}

	private void Reject(long peerId, string reason)
	{
		GD.Print($"[host] rejected peer {peerId}: {reason}");
		Session.RejectJoin(peerId, reason);
		// Give the reject packet a moment to go out before the connection drops.
		GetTree().CreateTimer(0.5).Timeout += () => NetworkService.Instance.Disconnect(peerId, reason);
	}

	/// <summary>
	/// Decides where a survivor stands and whether they go back to their vehicle
	/// seat: the island file's record when it has one, a fresh spawn otherwise.
	/// </summary>
	private void SpawnInWorld(PlayerSession player)
	{
		VehicleField.VehicleReturn? resume = null;
		var team = Session.Teams.EnsurePlaced(player);
		// No record, or a startup spawn, gives a fresh spot. A vehicle return is planned only for
		// a restored record, and when none can be planned the saved position stands.
		if (!TryRestore(player, out var position, out var yaw, out var state))
			(position, yaw) = NextSpawn(team);
		else if (state.VehicleId != 0)
		{
			resume = Session.Vehicles.PlanReturn(state.VehicleId, state.SeatIndex, state.VehiclePosition);
			if (resume != null)
				position = resume.Value.SpawnAt;
		}
		Session.SpawnPlayerEverywhere(player, position, yaw, SavedBag(player), SavedVitals(player), true);
		// Boarding happens only after the body exists on every peer.
		if (resume is { Board: true } back)
		{
			Session.Vehicles.BoardOnReturn(player.PeerId, state.VehicleId, state.SeatIndex);
			GD.Print($"[host] {player.DisplayName} returns to {back.Label}.");
		}
	}

	/// <summary>The vitals snapshot to restore this character from, refreshed by
	/// every island save. Off when vitals are not persisted.</summary>
	private Godot.Collections.Dictionary? SavedVitals(PlayerSession player)
	{
		if (!LaunchOptions.PersistVitals || _store == null || player.CharacterId.Length == 0)
			return null;
		// Two logins of one survivor must not both restore the same vitals.
		if (_players.Values.Any(other => other != player && SameCharacter(other, player)))
			return null;
		// Reached only when no other copy is on, so the first copy to spawn restores the vitals.
		return _store.TryGetVitals(player.PlayerId, player.CharacterId, out var vitals) ? vitals : null;
	}

	/// <summary>Gives back a returning survivor's carried inventory. The official
	/// save's claim wins; otherwise an old island file's copy reads forward.</summary>
	private Godot.Collections.Dictionary? SavedBag(PlayerSession player)
	{
		var bag = player.ClaimedBag;
		// Cleared so the claimed bag is handed over once.
		player.ClaimedBag = null;
		// An official player gets their claim even when it is null.
		if (bag != null || player.KeepsOfficialProgress)
			return bag; // official progress never reads the island file forward
		// Two logins of one survivor must not restore the same record twice:
		// the first copy to spawn takes it, the second arrives with empty hands.
		if (_store == null || player.CharacterId.Length <= 0 || IsDuplicateLogin(player))
			return null;
		return _store.TakeLegacyInventory(player.CharacterId, out var saved) ? saved : null;
	}

	/// <summary>
	/// Where a returning survivor spawns, when the island file remembers them.
	/// An explicit startup spawn, or no record for this character, means a fresh
	/// spawn. A remembered spot that lies below the ground is lifted back above it.
	/// </summary>
	private bool TryRestore(PlayerSession player, out Vector3 position, out float yaw, out PlayerState state)
	{
		position = Vector3.Zero;
		yaw = 0f;
		state = default;
		// A startup spawn position overrides every record.
		if (LaunchOptions.SpawnAt.HasValue)
			return false;
		if (_store == null || player.CharacterId.Length == 0 || !_store.TryGet(player.PlayerId, player.CharacterId, out state))
			return false;
		// Two live logins of one survivor: the second to spawn falls through to a
		// fresh spot rather than both standing on the same one.
		foreach (var other in _players.Values)
			if (other != player && SameCharacter(other, player))
				return false;
		position = state.Position;
		yaw = state.Yaw;
		if (Session.Runtime is { } world)
		{
			var ground = world.Surface.Height(position.X, position.Z);
			// Only a spot below the ground moves; one above it stays. Example: ground at 12.0 and
			// a saved height of 11.2 give 12.5.
			if (position.Y < ground)
				position.Y = ground + RestoreClearance;
		}
		GD.Print($"[host] {player.DisplayName} returns to {position.Snapped(Vector3.One * 0.01f)}");
		return true;
	}

	/// <summary>
	/// Records where a departing player stands right now, and records nothing
	/// more for them afterwards.
	/// </summary>
	public void CaptureDeparting(long peerId)
	{
		if (_players.TryGetValue(peerId, out var player))
		{
			Capture(player);
			player.Departed = true;
		}
	}

	private void CaptureEveryone()
	{
		foreach (var player in _players.Values)
			Capture(player);
	}

	private void Capture(PlayerSession player)
	{
		// Departed players are skipped so a body torn down after CaptureDeparting cannot overwrite
		// the spot taken at departure. Bots and players without a character id are never recorded.
		if (_store == null || player.IsBot || player.CharacterId.Length == 0 || player.Departed)
			return;
		if (player.Body3D is not PlayerController body || !body.IsInsideTree())
			return;
		// A seated character's capture is where their vehicle stands, not
		// where their body happens to be glued down.
		var seat = body.CurrentSeat;
		// The vehicle may have been freed or taken out of the tree while the seat still points at
		// it.
		if (seat != null && IsInstanceValid(seat.Vehicle) && seat.Vehicle.IsInsideTree())
			_store.Record(player.PlayerId, player.CharacterId, player.DisplayName, player.Body, seat.Vehicle.StandingPoint(seat), body.ModelYaw, seat.Vehicle.VehicleId, seat.Index, seat.Vehicle.GlobalPosition);
		else
			_store.Record(player.PlayerId, player.CharacterId, player.DisplayName, player.Body, body.GlobalPosition, body.ModelYaw);
		// A second login of the same survivor does not record vitals: one copy
		// does that on the server's behalf.
		if (LaunchOptions.PersistVitals && !IsDuplicateLogin(player))
			if (body.GetNodeOrNull<PlayerVitals>("Vitals") is { } vitals)
				_store.RecordVitals(player.PlayerId, player.CharacterId, vitals.Capture());
	}

	private bool IsDuplicateLogin(PlayerSession player)
	{
		foreach (var other in _players.Values)
		{
			// The first session in enumeration order counts as the original. This one is a
			// duplicate only when a session with the same account and character comes before it,
			// so exactly one of several logins records and restores.
			if (other == player) return false;
			if (SameCharacter(other, player)) return true;
		}
		return false;
	}

	private static bool SameCharacter(PlayerSession a, PlayerSession b) =>
		a.CharacterId == b.CharacterId && a.PlayerId == b.PlayerId;

	/// <summary>Keeps only A-Z, 0-9, '-' and '_' up to the wire length, so the
	/// ids saved for a player can never be ".." or a path in disguise.</summary>
	internal static string CleanId(string? raw)
	{
		// The 64 cap counts kept characters, not input. Example: "../a b" becomes "ab". Null gives
		// empty, which every store lookup here treats as no record.
		var clean = new System.Text.StringBuilder(64);
		foreach (var ch in raw ?? string.Empty)
		{
			if (clean.Length == 64)
				break;
			// Only ASCII letters and digits pass, so accented letters are dropped too.
			if (!(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
				continue;
			clean.Append(ch);
		}
		return clean.ToString();
	}

	/// <summary>A bot is not a thing that can join over the network: it is
	/// registered here directly, by the session that spawned it, and carries a
	/// negative id so the two can never collide. Anything that is not a bot is
	/// ignored.</summary>
	public void RegisterBot(PlayerSession bot)
	{
		if (bot.IsBot)
			_players[bot.PeerId] = bot;
	}

	/// <summary>
	/// Forgets a bot, so a dead bot does not still sit in the host's roster
	/// holding a character id. Only negative ids are bots.
	/// </summary>
	public bool UnregisterBot(long peerId)
	{
		// Refuses non-negative ids so no networked player is removed here.
		if (peerId >= 0)
			return false;
		return _players.Remove(peerId);
	}

	public (Vector3 Position, float Yaw) NextBotSpawn(int team) => NextSpawn(team);

	/// <summary>
	/// A fresh spawn: the generated island's own spot for this team, facing away
	/// from the team's campfire when it is close; otherwise the scene's spawn
	/// points in turn, or a small ring around the origin.
	/// </summary>
	private (Vector3 Position, float Yaw) NextSpawn(int team)
	{
		// Shared by players and bots, so each spawn takes the next slot.
		var index = _spawnCursor++;
		var world = Session.Runtime;
		if (world != null)
		{
			world.TryFindSpawn(index, team, out var spot);
			// Within 8 units of the team fire, the yaw is the angle from the fire to the spot, so
			// the survivor faces away from it.
			if (CampSites.TryHome(world.Field, team, out var camp)
				&& new Vector2(spot.X - camp.Fire.X, spot.Z - camp.Fire.Z).Length() < 8f)
				return (spot, (float)Mathf.Atan2(spot.X - camp.Fire.X, spot.Z - camp.Fire.Z));
			// Otherwise yaw steps an eighth turn per spawn: index 3 gives 3τ/8, or 135 degrees.
			return (spot, (float)(index * Math.Tau / 8.0));
		}
		var points = Session.WorldRoot?.GetTree().GetNodesInGroup("spawn_point").OfType<Node3D>().ToArray() ?? Array.Empty<Node3D>();
		if (points.Length != 0)
		{
			// Scene spawn points are used in turn, wrapping around.
			var point = points[index % points.Length];
			return (point.GlobalPosition, point.GlobalRotation.Y);
		}
		var angle = (float)(index * Math.Tau / 8.0);
		// Eight places on a ring of radius 2.5 at height 1, repeating every eight spawns.
		return (new Vector3(Mathf.Sin(angle) * 2.5f, 1f, Mathf.Cos(angle) * 2.5f), angle);
	}

	/// <summary>The wanted name, or the first "name (n)" nobody playing or
	/// joining already has; the wanted name again when all are taken.</summary>
	private string UniqueName(string wanted)
	{
		bool Taken(string name) =>
			_players.Values.Any(p => p.DisplayName == name) || _loading.Values.Any(l => l.Player.DisplayName == name);

		if (!Taken(wanted))
			return wanted;
		// Tries "name (2)" to "name (99)"; past that the duplicate name is allowed.
		for (var n = 2; n < 100; n++)
		{
			var candidate = $"{wanted} ({n})";
			if (!Taken(candidate))
				return candidate;
		}
		return wanted;
	}

	/// <summary>
	/// Reads the official save the master handed over with the ticket into the
	/// joining player. Returns why they cannot join, or empty when they can.
	/// </summary>
	private string TakeOfficialProgress(PlayerSession player, RedeemedTicket redeemed)
	{
		// Matched by character id alone, across players on the roster and those still loading.
		if (_players.Values.Any(other => other.KeepsOfficialProgress && other.CharacterId == player.CharacterId)
			|| _loading.Values.Any(other => other.Player.KeepsOfficialProgress && other.Player.CharacterId == player.CharacterId))
			return "This survivor is already on this server.";
		if (!OfficialProgress.Read(redeemed.StateJson, out var bag, out var skills, out var stats, out var monolithWorlds, out var notes))
			return "This survivor was last saved by a newer server version. Update the game and try again.";
		player.ClaimedBag = bag;
		player.OfficialSkills = skills;
		player.OfficialVersion = redeemed.StateVersion;
		player.OfficialStats = stats ?? new CharacterStats();
		player.OfficialMonolithWorlds = monolithWorlds;
		player.OfficialMonoliths.Clear();
		player.OfficialMonoliths.UnionWith(OfficialProgress.MonolithsIn(monolithWorlds, OfficialWorldKey));
		player.OfficialNotes.Clear();
		player.OfficialNotes.UnionWith(notes);
		// The first periodic save comes a minute after joining.
		player.OfficialSaveIn = 60.0;
		return string.Empty;
	}

	/// <summary>The official save for this player as it stands, or null when they keep none.</summary>
	private string? OfficialStateOf(PlayerSession player)
	{
		if (!player.KeepsOfficialProgress || player.Skills == null)
			return null;
		var body = player.Body3D;
		// On leave the body may already be freed; the bag is then built with no inventory.
		var inventory = body != null && IsInstanceValid(body) ? body.GetNodeOrNull<PlayerInventory>("Inventory") : null;
		var monoliths = OfficialProgress.WithMonoliths(player.OfficialMonolithWorlds, OfficialWorldKey, player.OfficialMonoliths);
		return OfficialProgress.Compose(OfficialProgress.BagOf(inventory), player.Skills.ToDictionary(), player.OfficialStats?.ToDictionary(), monoliths, player.OfficialNotes);
	}

	private string OfficialWorldKey => OfficialProgress.WorldKey(Session.WorldPresetId, Session.WorldSeed);

	/// <summary>Saves each official player's progress once a minute, never two saves at once.</summary>
	private void SaveOfficialProgress(double delta)
	{
		foreach (var player in _players.Values)
		{
			if (!player.KeepsOfficialProgress)
				continue;
			player.OfficialSaveIn -= delta;
			// While a save is in flight the countdown keeps running below zero, so the next save
			// starts on the first frame after it ends.
			if (player.OfficialSaveIn > 0.0 || player.OfficialSaving)
				continue;
			player.OfficialSaveIn = 60.0;
			var state = OfficialStateOf(player);
			if (state != null)
				SaveOfficial(player, state, false);
		}
	}

	private void SaveOfficialOnLeave(PlayerSession player)
	{
		var state = OfficialStateOf(player);
		if (state != null)
			SaveOfficial(player, state, true);
	}

	private void SaveOfficial(PlayerSession player, string state, bool leaving)
	{
		player.OfficialSaving = true;
		// Each save waits for the one before it, so a leaving save runs after any periodic save in
		// flight and carries the version that save got back.
		player.OfficialSaveChain = SaveAfter(player.OfficialSaveChain, player, state, leaving);
	}

	/// <summary>
	/// One official save, after the one before it. A save refused because another
	/// server saved this survivor since stops saving them here, and puts a player
	/// still on this server out.
	/// </summary>
	private async Task SaveAfter(Task previous, PlayerSession player, string state, bool leaving)
	{
		await previous;
		if (!player.KeepsOfficialProgress)
			return;
		var (token, tokenError) = await OfficialServer.AccessTokenAsync();
		int version;
		string error;
		bool conflict;
		if (token.Length == 0)
		{
			// Without a token the version is kept and no conflict is marked, so the next minute
			// simply tries again.
			version = player.OfficialVersion;
			error = tokenError;
			conflict = false;
		}
		else
			(version, error, conflict) = await MasterServer.SaveOfficialStateAsync(token, player.CharacterId, player.OfficialVersion, state);
		// Cleared on every outcome so periodic saves can resume.
		player.OfficialSaving = false;
		if (conflict)
		{
			GD.PrintErr($"[official] {player.DisplayName} ({player.CharacterId}) was saved elsewhere since version {player.OfficialVersion}; not saving here any more.");
			player.OfficialVersion = -1;
			// A leaving save never disconnects, and only the same session still on that peer id is
			// put out.
			if (!leaving && IsInstanceValid(this) && _players.TryGetValue(player.PeerId, out var current) && current == player)
			{
				NetworkService.Instance.Disconnect(player.PeerId, OfficialConflictMessage);
				OnPeerDisconnected(player.PeerId);
			}
			return;
		}
		if (error.Length > 0)
		{
			GD.PrintErr($"[official] saving {player.DisplayName} ({player.CharacterId}) failed: {error}");
			return;
		}
		player.OfficialVersion = version;
		GD.Print($"[official] saved {player.DisplayName} ({player.CharacterId}) at version {version}{(leaving ? " on leaving" : string.Empty)}");
	}

	/// <summary>Saves every official player at once and waits a few seconds for
	/// the saves to finish before the process goes.</summary>
	private void SaveOfficialOnShutdown()
	{
		var saves = new List<(PlayerSession Player, string State)>();
		foreach (var player in _players.Values)
		{
			var state = OfficialStateOf(player);
			if (state != null)
				saves.Add((player, state));
		}
		if (saves.Count == 0)
			return;
		// Run on the thread pool so the awaits inside never need the main thread to resume.
		// Blocking the main thread with Wait on a task that did need it would hang until the
		// timeout.
		var finished = Task.Run(async () =>
		{
			var (token, tokenError) = await OfficialServer.AccessTokenAsync();
			if (token.Length == 0)
			{
				GD.PrintErr("[official] cannot save on shutdown: " + tokenError);
				return;
			}
			await Task.WhenAll(saves.Select(async save =>
			{
				// A conflict on shutdown is not acted on; the result is only logged.
				var (version, error, _) = await MasterServer.SaveOfficialStateAsync(token, save.Player.CharacterId, save.Player.OfficialVersion, save.State);
				if (error.Length > 0)
					GD.PrintErr("[official] saving " + save.Player.DisplayName + " on shutdown failed: " + error);
				else
					GD.Print($"[official] saved {save.Player.DisplayName} at version {version} on shutdown");
			}));
		}).Wait(TimeSpan.FromSeconds(ShutdownSaveSeconds));
		// Wait returns false after eight seconds with saves still running, and the process may end
		// before they land.
		if (!finished)
			GD.PrintErr("[official] shutdown saves did not finish in time.");
	}
}
