using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Net;

/// <summary>
/// One running game: the world, the authoritative host when this machine is one, and this machine's own
/// client. Every machine that enters a world runs <see cref="Launch"/> and gets one of these; the host is
/// simply the one whose <see cref="IsAuthority"/> is true. Leaving frees it.
/// </summary>
public sealed partial class GameSession : Node
{
    private SessionRequest _request;
    private NetworkService _net;

    public static GameSession? Current { get; private set; }

    public event Action<string>? Closed;
    public event Action? WorldReady;
    public event Action<string>? ConnectionProgress;
    public event Action<string, string>? ChatReceived;
    public event Action<string, string, int>? TeamChatReceived;
    public event Action<string>? CommandReplied;
    public event Action? RosterChanged;

    public void ReportProgress(string step)
    {
        LoadingStep = step;
        ConnectionProgress?.Invoke(step);
    }

    /// <summary>Wraps a move of this machine's own body (a teleport or a respawn) when set; otherwise the move
    /// just runs.</summary>
    public Action<string, Action>? CoverLocalMove { get; set; }

    // ====================================================== reckoned bodies ====================

    /// <summary>
    /// Where the host last sent each body, and when, keyed by peer id (see <see cref="ReckonedPosition"/>).
    /// </summary>
    private readonly Dictionary<long, (Vector3 Destination, ulong SentMs)> _sentTo = new();

    /// <summary>
    /// How long a sent move is trusted before the body's own position is used again.
    /// </summary>
    private const ulong TransitMaxMs = 5000;

    /// <summary>
    /// Within this many metres of the destination a body counts as having arrived.
    /// </summary>
    private const float ArrivedMetres = 4f;

    /// <summary>
    /// Where the simulation reckons <paramref name="body"/> is: the destination it was sent to while it is still
    /// on its way there, and its own position once it has arrived or the send has expired.
    /// </summary>
    public Vector3 ReckonedPosition(long peerId, Node3D body)
    {
        // An entry is dropped as soon as the body arrives or the send expires, so a later lookup
        // falls straight through to the body's own position.
        if (_sentTo.TryGetValue(peerId, out var sent))
        {
            if (InTransit(body.GlobalPosition, sent.Destination, Time.GetTicksMsec() - sent.SentMs))
            {
                return sent.Destination;
            }
            _sentTo.Remove(peerId);
        }
        return body.GlobalPosition;
    }

    /// <summary>
    /// Whether a body that was sent to <paramref name="to"/> is still on its way: further than
    /// <see cref="ArrivedMetres"/> from it, and sent less than <see cref="TransitMaxMs"/> ago.
    /// </summary>
    internal static bool InTransit(Vector3 body, Vector3 to, ulong elapsedMs) =>
        body.DistanceTo(to) > ArrivedMetres && elapsedMs < TransitMaxMs;

    // ====================================================== covered local movement ============

    /// <summary>
    /// Runs a move of a body, letting <see cref="CoverLocalMove"/> wrap it when the body is this machine's own.
    /// </summary>
    private void MoveBody(long peerId, string heading, Action move) =>
        RouteMove(peerId == _net.LocalPeerId, CoverLocalMove, heading, move);

    /// <summary>
    /// A remote body always moves at once. Only this machine's own body is handed to the cover,
    /// which decides when to run the move.
    /// </summary>
    internal static void RouteMove(bool isLocal, Action<string, Action>? cover, string heading, Action move)
    {
        if (isLocal && cover is not null)
        {
            cover(heading, move);
        }
        else
        {
            move();
        }
    }

    public SessionState State { get; private set; } = SessionState.Connecting;
    public string LoadingStep { get; private set; } = string.Empty;
    public string FailureReason { get; private set; } = string.Empty;

    /// <summary>Why the host turned this client away over the password, if it did.</summary>
    public PasswordProblem PasswordProblem { get; private set; }

    /// <summary>Whether the host turned this client away because it only admits an official survivor. Kept
    /// after the session closes so the main menu can still read it.</summary>
    public bool NeedsOfficialSurvivor { get; private set; }

    /// <summary>Whether this client joined an official server with its signed-in account's survivor.</summary>
    public bool PlaysOfficially { get; private set; }

    /// <summary>
    /// The authoritative half. Null on a pure client. A dedicated server has a host and no client.
    /// </summary>
    public GameHost? Host { get; private set; }

    /// <summary>
    /// This host's server-browser listing, alive for exactly as long as the session is. Null on a client and on
    /// a local-only host, which nobody else can find anyway.
    /// </summary>
    public ServerListing? Listing { get; private set; }

    /// <summary>
    /// This machine's own client: its online account, its characters and their bags, and - when it is one - its
    /// player body. Null on a dedicated host, which has none.
    /// </summary>
    public GameClient? LocalClient { get; private set; }

    /// <summary>The name the server lists the game under; the host's own choice.</summary>
    public string SessionName { get; private set; } = "Zalteno";

    /// <summary>The server-set rules string this session is running under - see SessionRules.</summary>
    public string Features { get; private set; } = string.Empty;

    public int MaxPlayers { get; private set; } = NetProtocol.DefaultMaxPlayers;

    public string WorldPresetId { get; private set; } = "archipelago";

    /// <summary>Whether the last rules change was saved with the world.</summary>
    public bool RulesSaved { get; private set; }

    /// <summary>Sets the session's rules; only a hosting session stores them, saves them with the world and
    /// refreshes its listing.</summary>
    public SessionRules ServerSetRules(PlayMode mode, int teams)
    {
        var rules = SessionRules.Make(mode, teams);
        if (IsHosting)
        {
            // The new rules are merged into the existing features string rather than replacing it.
            Features = rules.ToFeatures(Features);
            RulesSaved = WorldLibrary.SaveRules(WorldPresetId, WorldSeed, rules);
            Teams?.RefreshRules();
            Listing?.Refresh();
        }
        return rules;
    }

    /// <summary>Locks the season, or unlocks it with <see langword="null"/>. Only a hosting session applies it,
    /// saves it and refreshes its listing.</summary>
    public Season? ServerSetLockedSeason(Season? season)
    {
        if (IsHosting)
        {
            Features = SessionRules.WithLockedSeason(Features, season);
            RulesSaved = WorldLibrary.SaveLockedSeason(WorldPresetId, WorldSeed, season);
            TimeManager.Instance?.SetLockedSeason(season);
            Listing?.Refresh();
        }
        return season;
    }

    /// <summary>The locally-known world. Every pure client and every listen host lands on the same one the host
    /// advertised.</summary>
    public WorldDefinition World { get; private set; }

    /// <summary>The seed the host drew for this instance of the world.</summary>
    public int WorldSeed { get; private set; }

    /// <summary>The New-Game-Plus cycle the host started this world on.</summary>
    public int Cycle { get; private set; }

    /// <summary>Loot, enemies and loss, fixed when the host made the session - see
    /// <see cref="Zalteno.Core.App.DifficultyRules"/>.</summary>
    public Difficulty Difficulty { get; private set; }

    /// <summary>The loaded world scene when it is a <see cref="WorldRuntime"/>, or null.</summary>
    public WorldRuntime? Runtime { get; private set; }

    /// <summary>Its node in this process's tree.</summary>
    public Node3D? WorldRoot { get; private set; }

    /// <summary>Everyone's player body, including this machine's own.</summary>
    public Node? PlayersRoot { get; private set; }

    /// <summary>Every loose pack in the world, containers included.</summary>
    public DropField? Drops { get; private set; }

    /// <summary>Every driven vehicle, and whoever is in it.</summary>
    public Zalteno.Core.Vehicles.VehicleField? Vehicles { get; private set; }

    /// <summary>Every wall, post and roof over the world.</summary>
    public Zalteno.Core.World.Building.BuildField? Buildings { get; private set; }

    /// <summary>Every cut log's shrinking hardness.</summary>
    public FellField? Felling { get; private set; }

    /// <summary>Every struck town wall's shrinking hardness.</summary>
    public TownDamageField? Towns { get; private set; }

    /// <summary>Every struck rock's shrinking hardness.</summary>
    public Zalteno.Core.World.Terrain.MineField? Mining { get; private set; }

    /// <summary>Every broken, dragged outcrop.</summary>
    public Zalteno.Core.World.Terrain.StoneField? Quarry { get; private set; }

    /// <summary>Every deposit the plan places.</summary>
    public Zalteno.Core.World.Deposits.DepositField? Deposits { get; private set; }

    /// <summary>Every salvage spot's state.</summary>
    public Zalteno.Core.World.Salvage.SalvageField? Salvage { get; private set; }

    /// <summary>Every dungeon route's shared state.</summary>
    public Zalteno.Core.World.Roots.RootField? Roots { get; private set; }

    /// <summary>Every piece of furniture's state.</summary>
    public Zalteno.Core.World.Furniture.FurnitureField? Furniture { get; private set; }

    /// <summary>Every stove somebody has fed.</summary>
    public Zalteno.Core.World.Towns.StoveField? Stoves { get; private set; }

    /// <summary>Every open abandonment claim.</summary>
    public Zalteno.Core.World.Claims.ClaimField? Claims { get; private set; }

    /// <summary>Every replicated forage item.</summary>
    public BerryField? Berries { get; private set; }

    /// <summary>Every hacked bush's regrowth clock.</summary>
    public BushCutField? BushCuts { get; private set; }

    /// <summary>Every fire's state.</summary>
    public Zalteno.Core.World.Fx.FireField? Fires { get; private set; }

    /// <summary>Every player's skills.</summary>
    public Zalteno.Core.Stats.Skills.SkillField? Skills { get; private set; }

    /// <summary>The per-survivor numbers of official play - see
    /// <see cref="Zalteno.Core.Stats.OfficialStatsField"/>.</summary>
    public Zalteno.Core.Stats.OfficialStatsField? OfficialStats { get; private set; }

    /// <summary>One shared point pool per team - see <see cref="TeamField"/>.</summary>
    public TeamField? Teams { get; private set; }

    public Zalteno.Core.Combat.PlayerHitField? PlayerHits { get; private set; }

    /// <summary>Every bot there is.</summary>
    public Zalteno.Core.Bots.BotField? Bots { get; private set; }

    public AnimalField? Animals { get; private set; }

    public HordeDirector? Horde { get; private set; }

    /// <summary>Every known player/bot body keyed by peer id, the host's included.</summary>
    private readonly Dictionary<long, Node3D> _bodies = new();

    public IReadOnlyDictionary<long, Node3D> Bodies => _bodies;

    // ====================================================== local player roles =================

    /// <summary>Whether this machine is the host.</summary>
    public bool IsAuthority => Host is not null;

    public bool IsHosting => _request?.Role == SessionRole.Host;

    /// <summary>Whether this machine may run operator commands: the host always, a client when the host said so.</summary>
    public bool IsLocalOperator => IsAuthority || _localOperator;

    /// <summary>When this playing machine last reported input upward for the away timer.</summary>
    private ulong _activityReportedMs;
    private bool _activitySinceReport;

    /// <summary>The host's verdict on whether this machine is an operator.</summary>
    private bool _localOperator;

    /// <summary>Every peer the host has marked as away, replicated from the host to every machine.</summary>
    private readonly HashSet<long> _away = new();

    private ulong? _maintenanceEndsMsec;

    private Resource? _bodyScene;

    public static GameSession? Launch(SceneTree tree, SessionRequest request, out string error)
    {
        error = string.Empty;
        // Only one session exists at a time. The previous one is closed, which stops the network,
        // before this one starts listening.
        Current?.Leave();
        var net = NetworkService.Instance;
        // A local-only host opens no port, so no listen error can occur.
        if (request.Role == SessionRole.Host && request.LocalOnly)
        {
            net.StartLocalOnly();
        }
        else if (request.Role == SessionRole.Host)
        {
            var result = net.StartHost(request.Port, request.MaxPlayers);
            if (result != Error.Ok)
            {
                error = $"Could not listen on port {request.Port}: {result}. Is another server already running?";
                // The network is stopped again and null returned, so no session is created.
                net.Stop();
                return null;
            }
        }

        var session = new GameSession { Name = "Session", _request = request, ProcessMode = ProcessModeEnum.Always };
        Current = session;
        // Current is set before the node enters the tree, so callers can subscribe to its events
        // before _Ready runs on the next idle frame.
        tree.Root.CallDeferred(Node.MethodName.AddChild, session);
        return session;
    }

    /// <summary>
    /// This node never enters a tree, so _Ready does not run and _net stays unset. Only members
    /// that do not touch the network service work on it.
    /// </summary>
    internal static GameSession CreateForTest(SessionRequest request) =>
        new() { _request = request, Features = request.Features };

    public override void _Ready()
    {
        // Every field is created and added before the network events are wired and before
        // BeginHosting, which loads into these fields.
        _net = NetworkService.Instance;

        PlayersRoot = new Node { Name = "Players" };
        AddChild(PlayersRoot);
        Drops = new DropField { Name = "Drops", Session = this };
        AddChild(Drops);
        Buildings = new Zalteno.Core.World.Building.BuildField { Name = "Buildings", Session = this };
        AddChild(Buildings);
        Felling = new FellField { Name = "Felling", Session = this };
        AddChild(Felling);
        Towns = new TownDamageField { Name = "TownDamage", Session = this };
        AddChild(Towns);
        Mining = new Zalteno.Core.World.Terrain.MineField { Name = "Mining", Session = this };
        AddChild(Mining);
        Quarry = new Zalteno.Core.World.Terrain.StoneField { Name = "Quarry", Session = this };
        AddChild(Quarry);
        Deposits = new Zalteno.Core.World.Deposits.DepositField { Name = "Deposits", Session = this };
        AddChild(Deposits);
        Salvage = new Zalteno.Core.World.Salvage.SalvageField { Name = "Salvage", Session = this };
        AddChild(Salvage);
        Roots = new Zalteno.Core.World.Roots.RootField { Name = "Roots", Session = this };
        AddChild(Roots);
        Furniture = new Zalteno.Core.World.Furniture.FurnitureField { Name = "Furniture", Session = this };
        AddChild(Furniture);
        Stoves = new Zalteno.Core.World.Towns.StoveField { Name = "Stoves", Session = this };
        AddChild(Stoves);
        Claims = new Zalteno.Core.World.Claims.ClaimField { Name = "Claims", Session = this };
        AddChild(Claims);
        Berries = new BerryField { Name = "Berries", Session = this };
        AddChild(Berries);
        BushCuts = new BushCutField { Name = "BushCuts", Session = this };
        AddChild(BushCuts);
        Fires = new Zalteno.Core.World.Fx.FireField { Name = "Fires", Session = this };
        AddChild(Fires);
        Skills = new Zalteno.Core.Stats.Skills.SkillField { Name = "SkillField", Session = this };
        AddChild(Skills);
        OfficialStats = new Zalteno.Core.Stats.OfficialStatsField { Name = "OfficialStatsField", Session = this };
        AddChild(OfficialStats);
        Teams = new TeamField { Name = "TeamField", Session = this };
        AddChild(Teams);
        PlayerHits = new Zalteno.Core.Combat.PlayerHitField { Name = "PlayerHits", Session = this };
        AddChild(PlayerHits);
        Bots = new Zalteno.Core.Bots.BotField { Name = "Bots", Session = this };
        AddChild(Bots);
        AddChild(new Zalteno.Core.Client.Map.PingField { Name = "Pings", Session = this });
        AddChild(new PressureField { Name = "Pressure", Session = this });
        Animals = new AnimalField { Name = "Animals", Session = this };
        AddChild(Animals);
        Horde = new HordeDirector { Name = "HordeDirector", Session = this };
        AddChild(Horde);
        AddChild(new HordeWalkers { Name = "HordeWalkers", Session = this });
        Vehicles = new Zalteno.Core.Vehicles.VehicleField { Name = "Vehicles", Session = this };
        AddChild(Vehicles);
        AddChild(new Zalteno.Core.World.Showroom.ShowroomField { Name = "Showroom", Session = this });
        AddChild(new AirfieldField { Name = "Airfields", Session = this });
        AddChild(new AssetPreloader { Name = "AssetPreloader", Session = this });
        AddChild(new Homecoming { Name = "Homecoming", Session = this });

        _net.PeerJoined += OnPeerJoined;
        _net.PeerLeft += OnPeerLeft;
        _net.ConnectedToHost += OnConnectedToHost;
        _net.ConnectionFailed += Close;
        _net.DisconnectedFromHost += Close;

        // Hosting carries on asynchronously over many frames, and a host never runs the join path
        // below.
        if (_request.Role == SessionRole.Host)
        {
            BeginHosting();
            return;
        }

        if (_request.Role == SessionRole.Join)
        {
            var character = _request.LocalCharacter ?? throw new InvalidOperationException("A joining session needs a character.");
            LocalClient = new GameClient { Name = "Client", Session = this, Character = character };
            AddChild(LocalClient);
            var error = _net.Connect(_request.Address, _request.Port, _request.ServerDisplay);
            if (error != Error.Ok)
            {
                Close($"Could not open a connection to {_request.ServerDisplay}: {error}.");
            }
        }
    }

    /// <summary>
    /// The network service outlives sessions, so every handler attached in _Ready is detached here,
    /// or it would call into a freed node.
    /// </summary>
    public override void _ExitTree()
    {
        _net.PeerJoined -= OnPeerJoined;
        _net.PeerLeft -= OnPeerLeft;
        _net.ConnectedToHost -= OnConnectedToHost;
        _net.ConnectionFailed -= Close;
        _net.DisconnectedFromHost -= Close;

        // Launch may already have installed a newer session. Only the session still current clears
        // Current and the season lock, so it never undoes the newer one's.
        if (Current == this)
        {
            Current = null;
            TimeManager.Instance?.ClearLockedSeason();
        }
    }

    public void Leave(string reason = "")
    {
        if (State == SessionState.Closed)
        {
            return;
        }
        Close(reason);
    }

    public void SendChat(string text)
    {
        var message = Sanitise(text, NetProtocol.MaxChatLength);
        if (message.Length == 0)
        {
            return;
        }

        if (IsAuthority)
        {
            BroadcastChat(LocalDisplayName(), message);
        }
        else
        {
            RpcId(1, MethodName.SubmitChat, message);
        }
    }

    public void SendCommand(string line)
    {
        var command = Sanitise(line, NetProtocol.MaxCommandLength);
        if (command.Length > 0 && !IsAuthority)
        {
            RpcId(1, MethodName.SubmitCommand, command);
        }
    }

    public void SendStatsToServer(Zalteno.Core.Stats.CharacterStats stats)
    {
        if (IsAuthority)
        {
            // On the host its own stats go straight into its player record, under peer 1.
            if (Host is not null && Host.TryGetPlayer(1, out var player))
            {
                player.LatestStats = stats;
            }
        }
        else if (State == SessionState.Running)
        {
            RpcId(1, MethodName.SubmitCharacterStats, stats.ToDictionary());
        }
    }

    /// <summary>Whether the host has marked this player as away.</summary>
    public bool IsAway(long peerId) => _away.Contains(peerId);

    public override void _Input(InputEvent e)
    {
        if (Afk.IsActivity(e))
        {
            _activitySinceReport = true;
            ReportActivityIfDue();
        }
    }

    public override void _Process(double delta)
    {
        // Input that arrives inside the 30 s window only sets the flag, and this sends it once the
        // window passes. Input at 10 s after a report at 0 goes out at 30 s.
        if (_activitySinceReport)
        {
            ReportActivityIfDue();
        }
    }

    private void ReportActivityIfDue()
    {
        if (State != SessionState.Running || LocalClient is null)
        {
            return;
        }
        var now = Time.GetTicksMsec();
        // A zero timestamp means nothing has been reported yet, so the first activity goes out at
        // once. After that, at most one report every 30 s.
        if (_activityReportedMs != 0 && now - _activityReportedMs < 30000)
        {
            return;
        }
        _activityReportedMs = now;
        // The flag clears only when a report is actually sent.
        _activitySinceReport = false;
        if (IsAuthority)
        {
            Host?.NoteActivity(_net.LocalPeerId);
        }
        else
        {
            RpcId(1, MethodName.SubmitActivity);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitActivity()
    {
        // The sender id comes from the transport, so a client can only mark itself active.
        Host?.NoteActivity(Multiplayer.GetRemoteSenderId());
    }

    /// <summary>Host only: marks a player as away or back, on every machine.</summary>
    public void SetAway(long peerId, bool away)
    {
        if (!IsAuthority)
        {
            return;
        }
        // CallLocal is false, so the broadcast skips this machine, and the host applies the change
        // itself on the next line.
        Rpc(MethodName.PlayerAway, peerId, away);
        ApplyAway(peerId, away);
    }

    /// <summary>Sends to one machine everyone else who is currently away.</summary>
    public void SendAwayTo(long peerId, IEnumerable<PlayerSession> players)
    {
        if (!IsAuthority)
        {
            return;
        }
        // A machine that has just joined learns who is already away. Its own entry is skipped.
        foreach (var p in players)
        {
            if (p.Away && p.PeerId != peerId)
            {
                RpcId(peerId, MethodName.PlayerAway, p.PeerId, true);
            }
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PlayerAway(long peerId, bool away)
    {
        // Every RPC here is callable by any peer, so messages meant to come from the host are
        // dropped unless peer 1 sent them.
        if (FromHost())
        {
            ApplyAway(peerId, away);
        }
    }

    private void ApplyAway(long peerId, bool away)
    {
        // Add and Remove report whether the set changed, so RosterChanged fires only on a real
        // change and repeats are silent.
        if (away ? _away.Add(peerId) : _away.Remove(peerId))
        {
            RosterChanged?.Invoke();
        }
    }

    /// <summary>Whether joining this host needs a password.</summary>
    public bool PasswordRequired => IsAuthority && _request.Password.Length > 0;

    /// <summary>
    /// With no password set, everyone passes. Otherwise the client sends only a proof derived from
    /// the password and the nonce, never the password itself.
    /// </summary>
    public bool CheckPassword(string nonce, string proof) =>
        !PasswordRequired || JoinPassword.Verify(_request.Password, nonce, proof);

    // ====================================================== operators (server authority) =======

    public void SendOperatorStatus(long peerId, bool isOperator)
    {
        // Only remote clients are told. The host is an operator through IsAuthority.
        if (IsAuthority && peerId > 0 && peerId != _net.LocalPeerId)
        {
            RpcId(peerId, MethodName.OperatorStatus, isOperator);
        }
    }

    public void SendCommandReply(long peerId, string text)
    {
        if (!IsAuthority || text.Length == 0)
        {
            return;
        }
        // A reply to this machine is raised directly rather than sent.
        if (peerId == _net.LocalPeerId)
        {
            CommandReplied?.Invoke(text);
        }
        else if (peerId > 0)
        {
            RpcId(peerId, MethodName.CommandReply, text);
        }
    }

    public void ServerTeleport(long peerId, Vector3 to)
    {
        if (!IsAuthority)
        {
            return;
        }

        // An ordered RPC to the body's owner, which alone moves its own player-owned character.
        if (peerId > 0 && peerId != _net.LocalPeerId)
        {
            RpcId(peerId, MethodName.Teleported, to);
        }
        // This is recorded before the move so ReckonedPosition reports the destination until the
        // owner's body actually gets there.
        _sentTo[peerId] = (to, Time.GetTicksMsec());
        TeleportLocal(peerId, to);
    }

    // ====================================================== friendly chat ======================

    /// <summary>Whether <paramref name="text"/> is a team line: a slash, then a <c>t</c>, then a space or the end
    /// of the line - never another character, so longer commands starting with <c>/t</c> stay commands.</summary>
    public static bool IsTeamLine(string text, out string body)
    {
        body = string.Empty;
        var line = text.TrimStart();
        // "/t hi" and "/T" are team lines, with bodies "hi" and empty. "/tp x" is not one.
        if (line.Length < 2 || line[0] != '/' || char.ToLowerInvariant(line[1]) != 't' ||
            (line.Length > 2 && !char.IsWhiteSpace(line[2])))
        {
            return false;
        }
        body = line[2..].Trim();
        return true;
    }

    public void SendTeamChat(string text)
    {
        var message = Sanitise(text, NetProtocol.MaxChatLength);
        if (message.Length == 0)
        {
            return;
        }

        if (IsAuthority)
        {
            BroadcastTeamChat(_net.LocalPeerId, LocalDisplayName(), message);
        }
        else
        {
            RpcId(1, MethodName.SubmitTeamChat, message);
        }
    }

    /// <summary>Host only: relays a team line to every player who shares a team with the sender, the sender
    /// included, and to nobody else.</summary>
    public void BroadcastTeamChat(long fromPeer, string from, string text)
    {
        if (!IsAuthority || Host is null)
        {
            return;
        }
        // The sender's own team is sent with every line, whatever the recipient's team.
        var team = Teams!.TeamOf(fromPeer);
        var localPeerId = _net.LocalPeerId;
        foreach (var recipient in Host.Players)
        {
            if (!Teams.SharesWith(fromPeer, recipient.PeerId))
            {
                continue;
            }
            if (recipient.PeerId == localPeerId)
            {
                TeamChatReceived?.Invoke(from, text, team);
            }
            else if (!recipient.IsBot)
            {
                // Bots get no RPC.
                RpcId(recipient.PeerId, MethodName.TeamChatLine, from, text, team);
            }
        }
    }

    public void BroadcastChat(string from, string text)
    {
        if (!IsAuthority)
        {
            return;
        }

        // The host does not receive its own broadcast, so it delivers the line locally as well.
        Rpc(MethodName.ChatLine, from, text);
        DeliverChat(from, text);
    }

    // ====================================================== server-announced maintenance ============

    /// <summary>Raised when a maintenance stop is announced, changed or called off.</summary>
    public event Action? MaintenanceChanged;

    /// <summary>Seconds left before an announced maintenance stop, or <c>null</c> while none is announced.</summary>
    public double? MaintenanceSecondsLeft =>
        _maintenanceEndsMsec is { } ends
            ? Math.Max(0, (long)(ends - Time.GetTicksMsec()) / 1000.0)
            : null;

    /// <summary>Whether a maintenance stop is announced: the door is shut to new joiners until it is called off.</summary>
    public bool InMaintenance => _maintenanceEndsMsec is not null;

    /// <summary>Announces a maintenance stop to every connected client.</summary>
    /// <remarks>Seconds, not an absolute time: every member measures its own remaining time off its own clock.</remarks>
    public void BeginMaintenance(int seconds)
    {
        if (!IsAuthority)
        {
            return;
        }
        // A negative duration is clamped to 0 here, but it is sent on unchanged.
        _maintenanceEndsMsec = Time.GetTicksMsec() + (ulong)Math.Max(0, seconds) * 1000UL;
        Rpc(MethodName.MaintenanceNotice, seconds);
        MaintenanceChanged?.Invoke();
        Listing?.Refresh();
    }

    /// <summary>Calls off an announced stop - broadcast, and the listing refreshed at once.</summary>
    public void EndMaintenance()
    {
        if (!IsAuthority || _maintenanceEndsMsec is null)
        {
            return;
        }
        _maintenanceEndsMsec = null;
        // -1 means "called off": MaintenanceNotice clears the end time on any negative value.
        Rpc(MethodName.MaintenanceNotice, -1);
        MaintenanceChanged?.Invoke();
        Listing?.Refresh();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void MaintenanceNotice(int secondsLeft)
    {
        if (!FromHost())
        {
            return;
        }
        // Each machine measures from its own tick clock, so the end times differ only by the
        // message's travel time.
        _maintenanceEndsMsec = secondsLeft < 0 ? null : Time.GetTicksMsec() + (ulong)secondsLeft * 1000UL;
        MaintenanceChanged?.Invoke();
    }

    // ============================================================== handshake =============================================

    public void SendJoinChallenge(long peerId, string nonce, bool passwordRequired, string ticketServer)
    {
        if (IsAuthority)
        {
            RpcId(peerId, MethodName.JoinChallenge, nonce, passwordRequired, ticketServer);
        }
    }

    public void AcceptJoin(long peerId)
    {
        if (IsAuthority)
        {
            // The argument order must match the parameters of JoinAccepted. The 0 goes to
            // generatorVersion, and the client refuses any other value.
            RpcId(
                peerId,
                MethodName.JoinAccepted,
                World.Id,
                SessionName,
                MaxPlayers,
                WorldSeed,
                WorldPresetId,
                0,
                (int)Difficulty);
        }
    }

    public void RejectJoin(long peerId, string reason)
    {
        // The peer may already have dropped, so it is checked before sending.
        if (IsAuthority && NetworkService.Instance.HasPeer(peerId))
        {
            RpcId(peerId, MethodName.JoinRejected, reason);
        }
    }

    public void NotifyKicked(long peerId, string reason)
    {
        // The host never sends a kick notice to itself.
        if (IsAuthority && peerId != 1 && NetworkService.Instance.HasPeer(peerId))
        {
            RpcId(peerId, MethodName.KickNotice, reason);
        }
    }

    // ====================================================== host setup =========================

    private async void BeginHosting()
    {
        World = WorldCatalog.Resolve(_request.WorldId);
        SessionName = _request.SessionName;
        Features = _request.Features;
        TimeManager.Instance?.SetLockedSeason(SessionRules.LockedSeasonFrom(Features));
        Teams?.RefreshRules();
        MaxPlayers = _request.MaxPlayers;
        WorldPresetId = _request.PresetId;
        Difficulty = _request.Difficulty;
        Cycle = _request.Cycle;
        DifficultyRules.Use(Difficulty);
        // A requested seed of 0 means "draw one"; the drawn one is kept non-negative.
        WorldSeed = (int)(_request.Seed != 0 ? (uint)_request.Seed : GD.Randi() & 0x7FFFFFFFu);
        var archive = UserPaths.World(WorldPresetId, WorldSeed);
        if (WorldBackups.PendingRestore(archive) is not null)
        {
            // A restore left waiting for this world is applied before the world is built, measured against the
            // clock of the save it replaces.
            var archived = WorldSave.TryReadHeader(WorldPresetId, WorldSeed, out var archivedHeader);
            // Without a readable save header, the restore is measured against a clock of 0.
            var serverClock = archived ? archivedHeader.TotalInGameSeconds : 0.0;
            WorldBackups.ApplyPendingRestore(archive, serverClock);
        }

        ReportProgress("Planning roads and settlements, preparing the ground...");
        if (!await PlanAhead())
        {
            return;
        }

        ReportProgress("Building the world scene...");
        if (!LoadWorld())
        {
            return;
        }

        ReportProgress("Constructing monolith network and ledger records...");
        if (!await WaitFrames(Roots.NetworkBuild))
        {
            return;
        }

        // The host object is created only now, so IsAuthority stays false on a hosting machine for
        // the whole load; code that must know the role during loading has to read IsHosting or the
        // request instead.
        Host = new GameHost { Name = "Host", Session = this };
        AddChild(Host);

        // Anyone who connected while the world was being built is already a live peer we never saw a
        // PeerConnected signal for. Bring them in now, on the freshly built world.
        foreach (int peerId in Multiplayer.GetPeers())
        {
            Host.OnPeerConnected(peerId);
        }

        if (!_request.LocalOnly)
        {
            Listing = new ServerListing
            {
                Name = "Listing",
                Session = this,
                Public = _request.Public,
                InviteCode = MasterServer.InviteCodeFor(World.Id, WorldSeed, WorldPresetId, _request.Port),
            };
            AddChild(Listing);
        }

        AddChild(new MaintenanceWatcher { Name = "Maintenance", Session = this });

        // The fields load saved state after Host exists and before world items are spawned and the
        // local player is admitted.
        Felling!.Load();
        Towns!.Load();
        Salvage!.Load();
        Roots!.Load();
        Furniture!.Load();
        Stoves!.Load();
        Claims!.Load();
        Berries!.Load();
        BushCuts!.Load();
        Quarry!.Load();
        Deposits!.Load();
        Host.SpawnWorldItems();

        // A dedicated host has no local character, so it gets no client.
        if (_request.LocalCharacter is not null)
        {
            LocalClient = new GameClient
            {
                Name = "Client",
                Session = this,
                Character = _request.LocalCharacter,
            };
            AddChild(LocalClient);
            Host.AdmitLocalHostPlayer(
                PlayerAccount.Current.Id,
                _request.LocalCharacter,
                InventoryFile.Load(PlayerAccount.Current.Id, _request.LocalCharacter.Id));
        }

        // Running is set only after everything is built. Activity reports and edge checks wait for
        // it.
        State = SessionState.Running;
        WorldReady?.Invoke();
        RosterChanged?.Invoke();
    }

    /// <summary>
    /// Everything a running game needs finished before its world is built: the settlement plan, the terrain's
    /// material and the local character's body scene, waited for frame by frame without blocking.
    /// </summary>
    /// <returns><see langword="false"/> when the node left the tree while it ran, so the caller can stop rather
    /// than build into a scene nothing is going to use.</returns>
    private async Task<bool> PlanAhead()
    {
        // Start loading the local body scene in the background while the rest is prepared.
        var bodyScene = _request.LocalCharacter?.ScenePath;
        if (bodyScene is not null)
        {
            ResourceLoader.LoadThreadedRequest(bodyScene);
        }

        // The handler is removed in the finally block, even on an early return.
        SettlementNetwork.ProgressChanged += PlanProgress;
        var ground = TerrainMaterial.PrepareAsync(GetTree());
        var plan = Task.CompletedTask;
        try
        {
            // The plan is seed arithmetic with no shared state, so it runs on a worker while the render thread
            // prepares the material.
            if (World.Generated && WorldPreset.TryResolve(WorldPresetId, out var preset))
            {
                State = SessionState.Loading;
                var seed = WorldSeed;
                // The seed is copied into a local first, so the worker thread never reads session
                // state.
                plan = Task.Run(() =>
                    new TerrainField(new WorldSeed(seed), preset, true, true)
                        .Civil.Report);
            }
            // The loop leaves once the plan and the material are done and the body scene is no
            // longer in progress, whether it loaded or failed.
            while ((!plan.IsCompleted || !ground.IsCompleted
                    || (bodyScene is not null && ResourceLoader.LoadThreadedGetStatus(bodyScene) == ResourceLoader.ThreadLoadStatus.InProgress)))
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (!IsInsideTree())
                {
                    return false;
                }
            }
        }
        finally
        {
            SettlementNetwork.ProgressChanged -= PlanProgress;
        }
        // Only a body scene that actually loaded is kept.
        if (bodyScene is not null
            && ResourceLoader.LoadThreadedGetStatus(bodyScene) == ResourceLoader.ThreadLoadStatus.Loaded)
        {
            _bodyScene = ResourceLoader.LoadThreadedGet(bodyScene);
        }
        // A failed plan or material is only logged; the world is still built.
        if (plan.IsFaulted)
        {
            GD.PrintErr("[world] planning the settlements failed: " + plan.Exception?.GetBaseException().Message);
        }
        if (ground.IsFaulted)
        {
            GD.PrintErr("[world] preparing the terrain material failed: " + ground.Exception?.GetBaseException().Message);
        }
        return true;
    }

    /// <summary>
    /// Marshals each step the planning code reports - on the thread it is planning on, not this one - onto the
    /// main thread, the only one the status may be touched from.
    /// </summary>
    private void PlanProgress(string step) =>
        Callable.From(() => ReportProgress(step)).CallDeferred();

    /// <summary>
    /// Waits for <paramref name="work"/> frame by frame without blocking the main thread.
    /// Returns <c>false</c> when this node left the tree meanwhile, so the caller stops rather than building into
    /// a scene nothing is going to use.
    /// </summary>
    private async Task<bool> WaitFrames(Task work)
    {
        do
        {
            // This always yields at least one frame, even when the work has already finished.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!IsInsideTree())
            {
                return false;
            }
        } while (!work.IsCompleted);
        return true;
    }

    private bool LoadWorld()
    {
        State = SessionState.Loading;

        var worldScene = World.ScenePath;
        var packed = ResourceLoader.Load<PackedScene>(worldScene);
        if (packed?.Instantiate() is not Node3D level)
        {
            Close($"World '{World.Id}' could not be loaded from {World.ScenePath}.");
            return false;
        }

        level.Name = "World";
        WorldRoot = level;

        if (level is WorldRuntime runtime)
        {
            runtime.Initialise(WorldSeed, WorldPresetId);
            // This is read from the request rather than IsAuthority, because Host does not exist
            // yet while a hosting session is building its world.
            runtime.IsAuthority = _request.Role == SessionRole.Host;
            Runtime = runtime;
        }

        AddChild(level);
        // This makes the world the first child, ahead of the players and fields that were added in
        // _Ready, so it comes first in tree order.
        MoveChild(level, 0);
        return true;
    }

    /// <summary>
    /// Host is null while a hosting session is still loading, so a peer joining then is dropped
    /// here; the GetPeers loop in BeginHosting brings such peers in once Host exists.
    /// </summary>
    private void OnPeerJoined(long peerId) => Host?.OnPeerConnected(peerId);

    private void OnPeerLeft(long peerId) => Host?.OnPeerDisconnected(peerId);

    /// <summary>Client role only: the host answered the connection. Nothing is exchanged yet - the host's
    /// <c>JoinChallenge</c>, whenever it comes, is what opens the rest (see the RPC below).</summary>
    private void OnConnectedToHost()
    {
        // The challenge may come in any later frame. Nothing is sent from this side until it
        // arrives.
        GD.Print("[net] Client transport connected, waiting for JoinChallenge from host...");
        ConnectionProgress?.Invoke("Connected to host. Negotiating handshake...");

        // Make sure the local client exists before the handshake.
        if (LocalClient is null)
        {
            var character = _request.LocalCharacter ?? throw new InvalidOperationException("A joining session needs a character.");
            LocalClient = new GameClient { Name = "Client", Session = this, Character = character };
            AddChild(LocalClient);
        }
    }

    /// <summary>Client role: the host's first word - the challenge this machine's answer has to go into, whether
    /// a password is wanted at all, and the ticket server when it is an official server.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void JoinChallenge(string nonce, bool passwordRequired, string ticketServer)
    {
        GD.Print($"[net] JoinChallenge received from host (nonce={nonce}, passwordRequired={passwordRequired})");
        ConnectionProgress?.Invoke("Authenticating credentials with host...");

        // The log lines above run before this check, but only the host's first challenge while
        // still connecting is acted on.
        if (!FromHost() || State != SessionState.Connecting)
        {
            return;
        }

        if (LocalClient is null)
        {
            var character = _request.LocalCharacter ?? throw new InvalidOperationException("A joining session needs a character.");
            LocalClient = new GameClient { Name = "Client", Session = this, Character = character };
            AddChild(LocalClient);
        }

        // A missing password is caught here, before anything is sent to the host.
        if (passwordRequired && _request.Password.Length == 0)
        {
            PasswordProblem = PasswordProblem.Needed;
            Close("This server needs a password.");
            return;
        }

        // The proof ties the password to this challenge's nonce.
        var proof = passwordRequired ? JoinPassword.Proof(_request.Password, nonce) : string.Empty;
        if (ticketServer.Length == 0)
        {
            SubmitJoin(proof, string.Empty);
        }
        else
        {
            switch (CharacterStore.OfficialJoinFor(
                LocalClient.Character, PlayerLogin.SignedIn, PlayerLogin.Subject))
            {
                case OfficialJoin.SignIn:
                    Close("This is an official server: sign in to your Zalteno account first (main menu → ACCOUNT).");
                    return;
                case OfficialJoin.Pick:
                    NeedsOfficialSurvivor = true;
                    Close("This is an official server: only an official survivor can join it. Choose or create one under SURVIVORS.");
                    return;
                default:
                    PlaysOfficially = true;
                    FetchTicketThenJoin(proof, ticketServer);
                    return;
            }
        }
    }

    /// <summary>Client role, official servers only: trades the player's login for a join ticket and only then
    /// submits the join with it. A failure closes the session with the reason given.</summary>
    private async void FetchTicketThenJoin(string proof, string ticketServer)
    {
        ConnectionProgress?.Invoke("Checking your account...");
        var (ticket, error) = await AccountCharacters.TicketForAsync(LocalClient!.Character, ticketServer);
        // The session may have been closed or freed while the ticket was being fetched.
        if (!GodotObject.IsInstanceValid(this) || State != SessionState.Connecting)
        {
            return;
        }
        // An empty ticket means the fetch failed, and its error becomes the close reason.
        if (ticket.Length == 0)
        {
            Close(error);
            return;
        }
        SubmitJoin(proof, ticket);
    }

    private void SubmitJoin(string proof, string ticket)
    {
        var character = LocalClient!.Character;
        var playerId = PlayerAccount.Current.Id;
        // An official server admits the account's own character as it last saved it there, so no local bag is
        // sent to it.
        var bag = PlaysOfficially ? new Godot.Collections.Dictionary() : InventoryFile.Load(playerId, character.Id) ?? new Godot.Collections.Dictionary();
        GD.Print($"[net] Submitting join request: protocol {NetProtocol.Version}, "
                 + $"player {character.Name} ({playerId}), character {character.Id}"
                 + (ticket.Length > 0 ? ", with a join ticket" : string.Empty));
        // The argument order must match the parameters of SubmitJoinRequest on the host.
        RpcId(1, MethodName.SubmitJoinRequest,
            NetProtocol.Version,
            character.Name,
            (int)character.Body,
            playerId,
            character.Id,
            character.Look.ToWire(),
            bag,
            proof,
            ticket);
    }

    private void Close(string reason)
    {
        if (State == SessionState.Closed)
        {
            return;
        }

        // The state is set before any teardown, so a Close reached again during saving or network
        // shutdown returns at once.
        State = SessionState.Closed;
        FailureReason = reason;

        // A loaded world saves everything itself; without one the host saves each field on its own.
        if (Runtime is not null)
        {
            // This saves under the "auto" slot, and it runs on clients too wherever a WorldRuntime
            // was loaded.
            Runtime.Save("auto");
        }
        else
        {
            if (IsAuthority)
            {
                Felling?.Save();
                Salvage?.Save();
                Roots?.Save();
                Berries?.Save();
                BushCuts?.Save();
                Quarry?.Save();
                Deposits?.Save();
                Drops?.Save();
                Buildings?.Save();
                Claims?.Save();
                Animals?.Save();
                Vehicles?.Save();
            }
        }
        LocalClient?.FlushInventory();

        // The host is shut down before the transport stops, while its peers can still be reached.
        Host?.Shutdown();
        _net.Stop();
        // Closed is raised while the node is still valid, so handlers can still read
        // FailureReason, PasswordProblem and NeedsOfficialSurvivor. QueueFree frees the node only
        // at the end of the frame.
        Closed?.Invoke(reason);
        QueueFree();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitJoinRequest(int protocolVersion, string name, int body, string playerId, string characterId, string look, Godot.Collections.Dictionary bag, string proof, string ticket)
    {
        if (Host is null)
        {
            return;
        }

        Host.HandleJoinRequest(
            Multiplayer.GetRemoteSenderId(),
            protocolVersion,
            name,
            body,
            playerId,
            characterId,
            look,
            bag.Count > 0 ? bag : null,
            proof,
            // Sanitised at the boundary, like every other free-form string a peer sends.
            Sanitise(ticket, 128));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitWorldReady() => Host?.HandleWorldReady(Multiplayer.GetRemoteSenderId());

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitChat(string text)
    {
        if (Host is null)
        {
            return;
        }

        int sender = Multiplayer.GetRemoteSenderId();
        if (Host.TryGetPlayer(sender, out var player))
        {
            // Activity is noted even when the chat allowance refuses the line.
            Host.NoteActivity(sender);
            if (player.TrySpendChat())
            {
                // The host sanitises again, because a peer's own sanitising is not seen here.
                BroadcastChat(player.DisplayName, Sanitise(text, NetProtocol.MaxChatLength));
            }
        }
        else
        {
            GD.PrintErr($"[host] SubmitChat from unknown peer {sender}: {text}");
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitTeamChat(string text)
    {
        if (Host is null)
        {
            return;
        }

        int sender = Multiplayer.GetRemoteSenderId();
        if (Host.TryGetPlayer(sender, out var player) && player.TrySpendChat())
        {
            BroadcastTeamChat(sender, player.DisplayName, Sanitise(text, NetProtocol.MaxChatLength));
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TeamChatLine(string from, string text, int team)
    {
        // Only from the host, like ChatLine.
        if (FromHost())
        {
            TeamChatReceived?.Invoke(from, text, team);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitCharacterStats(Godot.Collections.Dictionary statsDict)
    {
        if (Host is null)
        {
            return;
        }

        var sender = Multiplayer.GetRemoteSenderId();
        if (Host.TryGetPlayer(sender, out var player))
        {
            player.LatestStats = Zalteno.Core.Stats.CharacterStats.FromDictionary(statsDict);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitCommand(string line)
    {
        if (Host is null)
        {
            return;
        }
        var sender = Multiplayer.GetRemoteSenderId();
        // Commands draw on the same allowance as chat, and a refused one gets no reply.
        if (!Host.TryGetPlayer(sender, out var player) || !player.TrySpendChat())
        {
            return;
        }
        line = Sanitise(line, NetProtocol.MaxCommandLength);
        if (!Host.IsOperator(player))
        {
            GD.Print($"[ops] refused {player.DisplayName} (not an operator): {line}");
            SendCommandReply(sender, "You are not an operator on this server.");
            return;
        }
        GD.Print($"[ops] {player.DisplayName}: {line}");
        SendCommandReply(sender, Host.Commands.Execute(line, player));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void CommandReply(string text)
    {
        if (FromHost())
        {
            CommandReplied?.Invoke(text);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void OperatorStatus(bool isOperator)
    {
        if (FromHost())
        {
            _localOperator = isOperator;
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Teleported(Vector3 to)
    {
        if (FromHost())
        {
            TeleportLocal(_net.LocalPeerId, to);
        }
    }

    /// <summary>Client side of a host /teleport. Only the host changes who is somewhere.</summary>
    private void TeleportLocal(long peerId, Vector3 to)
    {
        MoveBody(peerId, "Travelling", () => ApplyTeleport(peerId, to));
    }

    /// <summary>The setting of <see cref="TeleportLocal"/>, run through <see cref="MoveBody"/>.</summary>
    private void ApplyTeleport(long peerId, Vector3 to)
    {
        // A peer with no spawned body on this machine is ignored.
        if (!_bodies.TryGetValue(peerId, out var body))
        {
            return;
        }
        // Never strand them in solid ground.
        if (Runtime is { } rt && MonolithSites.PushOut(rt.Field, to, rt.HeightAt, out var lifted, 1.5f))
        {
            to = lifted;
        }
        GD.Print($"[net] teleported peer {peerId} from {body.GlobalPosition.Snapped(Vector3.One * 0.01f)} " +
                 $"to {to.Snapped(Vector3.One * 0.01f)}");
        body.GlobalPosition = to;
        // This resets interpolation, so the body is not blended from its old spot to the new one.
        body.ResetPhysicsInterpolation();
        // Player bodies stop through HaltMotion. Any other character body just has its velocity
        // zeroed.
        if (body is PlayerController pc)
        {
            pc.HaltMotion();
        }
        else if (body is CharacterBody3D cb)
        {
            cb.Velocity = Vector3.Zero;
        }
        if (peerId == _net.LocalPeerId)
        {
            Runtime?.FollowWith(body);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private async void JoinAccepted(string worldId, string sessionName, int maxPlayers, int seed, string presetId, int generatorVersion, int difficulty)
    {
        GD.Print($"[net] JoinAccepted received: world '{worldId}', session '{sessionName}', seed {seed}, preset '{presetId}', generator {generatorVersion}");
        if (!FromHost() || State != SessionState.Connecting)
        {
            return;
        }

        if (!WorldCatalog.TryResolve(worldId, out var definition))
        {
            Close($"The host is running world '{worldId}', which this build does not have.");
            return;
        }
        // The host always sends 0 (see AcceptJoin), so this only refuses a host that sends
        // something else.
        if (generatorVersion != 0)
        {
            Close($"The host generates worlds with version {generatorVersion}; this build uses " +
                  "version 0. Update to play together.");
            return;
        }
        if (!WorldPreset.TryResolve(presetId, out _))
        {
            Close($"The host is using world preset '{presetId}', which this build does not have.");
            return;
        }

        World = definition;
        SessionName = sessionName;
        MaxPlayers = maxPlayers;
        WorldSeed = seed;
        WorldPresetId = presetId;
        Difficulty = DifficultyRules.FromInt(difficulty);
        DifficultyRules.Use(Difficulty);

        ConnectionProgress?.Invoke($"Joined '{sessionName}'! Planning roads and settlements, preparing the ground...");
        // PlanAhead returns true even when the session closed during it, so the state is checked
        // again here.
        if (!await PlanAhead() || State == SessionState.Closed)
        {
            return;
        }

        // One frame so the status is shown before the world scene is built.
        ConnectionProgress?.Invoke($"Joined '{sessionName}'! Building world terrain...");
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (!IsInsideTree() || State == SessionState.Closed || !LoadWorld())
        {
            return;
        }

        State = SessionState.Running;
        WorldReady?.Invoke();

        // Only now, with the world loaded, is the host told this client is ready. See SubmitWorldReady.
        RpcId(1, MethodName.SubmitWorldReady);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void JoinRejected(string reason)
    {
        GD.PrintErr("[net] JoinRejected received: " + reason);
        if (FromHost())
        {
            // The reason is matched by its exact text, so these strings must stay identical to the
            // ones the host sends and to the one used in JoinChallenge.
            if (reason == "Wrong password.")
            {
                PasswordProblem = PasswordProblem.Wrong;
            }
            else if (reason == "This server needs a password.")
            {
                PasswordProblem = PasswordProblem.Needed;
            }
            Close(reason);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void KickNotice(string reason)
    {
        if (FromHost())
        {
            Close(reason.Length > 0 ? "Disconnected: " + reason : "Disconnected by the host.");
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ChatLine(string from, string text)
    {
        if (!FromHost())
        {
            return;
        }
        DeliverChat(from, text);
    }

    private void DeliverChat(string from, string text)
    {
        ChatReceived?.Invoke(from, text);
    }

    /// <summary>From the host: spawn another player's body here, and report back once it exists.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnPlayerBody(long peerId, string displayName, int body, string look, Vector3 position, float yaw)
    {
        if (!FromHost())
        {
            return;
        }

        var spawned = SpawnBody(peerId, displayName, (BodyType)body, Appearance.FromWire(look, (BodyType)body), position, yaw);
        if (spawned is not null)
        {
            // This is reported even when SpawnBody handed back a body that already existed, so a
            // repeated spawn still marks the body as seen on the host.
            RpcId(1, MethodName.BodySeen, peerId);
        }
    }

    /// <summary>A client's report back: it has this body in its world now, so what the host sends about that
    /// body may be sent to this client too.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void BodySeen(long bodyPeerId)
    {
        if (IsAuthority
            && Host is { } host
            && host.TryGetPlayer(Multiplayer.GetRemoteSenderId(), out var player))
        {
            player.SeenBodies.Add(bodyPeerId);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DespawnPlayerBody(long peerId)
    {
        if (FromHost())
        {
            DespawnBody(peerId);
        }
    }

    /// <summary>Server-only: make a player's body exist on the host and every client, restoring its bag and
    /// vitals or granting the starting kit.</summary>
    public void SpawnPlayerEverywhere(
        PlayerSession player,
        Vector3 position,
        float yaw,
        Godot.Collections.Dictionary? savedBag = null,
        Godot.Collections.Dictionary? savedVitals = null,
        bool grantDefaultKit = true)
    {
        if (!IsAuthority)
        {
            return;
        }

        // Every client is told first, and then the host spawns its own copy.
        Rpc(MethodName.SpawnPlayerBody, player.PeerId, player.DisplayName, (int)player.Body, player.Look.ToWire(), position, yaw);
        player.Body3D = SpawnBody(player.PeerId, player.DisplayName, player.Body, player.Look, position, yaw);
        if (player.Body3D?.GetNodeOrNull<PlayerInventory>("Inventory") is { } inventory)
        {
            if (savedBag is not null)
            {
                inventory.ServerRestore(savedBag);
            }
            else if (grantDefaultKit)
            {
                inventory.ServerGrantStartingKit();
                // Any cycle above 0 adds one more item to the starting kit.
                if (Cycle > 0)
                {
                    inventory.ServerGive(new ItemStack("resonance_cell", 1, 1f, -1, FireMode.Single));
                }
            }
            if (!player.IsBot)
            {
                // Bots are skipped.
                inventory.ServerTellRespawn(Host?.RespawnOf(player.PeerId));
            }
        }
        if (savedVitals is not null
            && player.Body3D?.GetNodeOrNull<PlayerVitals>("Vitals") is { } vitals)
        {
            vitals.ServerRestore(savedVitals);
        }
    }

    /// <summary>Sends an RPC to every joined human peer except this machine; without a host, a plain
    /// broadcast.</summary>
    public static void RpcJoined(Node node, StringName method, params Variant[] args)
    {
        var host = Current?.Host;
        if (host is null)
        {
            // With no host on this machine, the call falls back to a plain broadcast to every
            // peer.
            node.Rpc(method, args);
            return;
        }
        long localId = Current!._net.LocalPeerId;
        foreach (var p in host.Players)
        {
            if (p.PeerId == localId || p.IsBot)
            {
                continue;
            }
            node.RpcId(p.PeerId, method, args);
        }
    }

    /// <summary>Like <see cref="RpcJoined"/>, but only to peers that have already seen the body
    /// <paramref name="node"/> belongs to.</summary>
    public static void RpcSeen(Node node, StringName method, params Variant[] args)
    {
        var host = Current?.Host;
        if (host is null)
        {
            node.Rpc(method, args);
            return;
        }
        long localId = Current!._net.LocalPeerId;
        long peerId = PeerIdOfNode(node);
        foreach (var p in host.Players)
        {
            if (p.PeerId == localId || p.IsBot || !p.SeenBodies.Contains(peerId))
            {
                continue;
            }
            node.RpcId(p.PeerId, method, args);
        }
    }

    private static long PeerIdOfNode(Node node)
    {
        // The walk goes up to the owning player body. A node outside any body falls back to its
        // multiplayer authority.
        for (Node? n = node; n is not null; n = n.GetParent())
        {
            if (n is PlayerController pc)
            {
                return pc.PeerId;
            }
        }
        return node.GetMultiplayerAuthority();
    }

    /// <summary>Server-only: send one joined client all bodies it has not spawned locally yet.</summary>
    public void SendExistingBodiesTo(long peerId, IEnumerable<PlayerSession> players)
    {
        if (!IsAuthority)
        {
            return;
        }

        foreach (var p in players)
        {
            // A client's own body is never sent back to it, or two copies appear.
            if (p.PeerId != peerId && p.Body3D is not null)
            {
                // A body that is not a PlayerController is sent with a yaw of 0.
                float yaw = p.Body3D is PlayerController existing ? existing.ModelYaw : 0f;
                RpcId(peerId, MethodName.SpawnPlayerBody, p.PeerId, p.DisplayName, (int)p.Body, p.Look.ToWire(), p.Body3D.GlobalPosition, yaw);
            }
        }
    }

    /// <summary>Server-only: tears down this player's body on the host and every client, and forgets who had
    /// seen it.</summary>
    public void DespawnPlayerEverywhere(long peerId)
    {
        if (!IsAuthority)
        {
            return;
        }

        Rpc(MethodName.DespawnPlayerBody, peerId);
        DespawnBody(peerId);
        if (Host is not null)
        {
            foreach (var p in Host.Players)
            {
                // Forgetting who has seen the body means a later respawn must be reported as seen
                // again before RpcSeen reaches anyone.
                p.SeenBodies.Remove(peerId);
            }
        }
    }

    public void RequestRespawn()
    {
        if (IsAuthority)
        {
            ServerRespawnPlayer(_net.LocalPeerId);
        }
        else
        {
            RpcId(1, MethodName.SubmitRespawn);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitRespawn()
    {
        long peerId = Multiplayer.GetRemoteSenderId();
        // Only the sender can be respawned this way, never another peer.
        if (IsAuthority && peerId > 0)
        {
            ServerRespawnPlayer(peerId);
        }
    }

    /// <summary>Host-owned respawn for a dead player: at a dungeon entrance when they died in one, otherwise at
    /// their campfire, their team's camp or the default spawn.</summary>
    public void ServerRespawnPlayer(long peerId)
    {
        if (!IsAuthority)
        {
            return;
        }

        var spawn = Vector3.Zero;
        bool atCampfire = false;
        bool teamCampLost = false;
        // A death in a dungeon respawns at its entrance; everything else respawns on the surface.
        bool inDungeon = Roots.TryDungeonRespawn(peerId, out spawn, out int dungeonLevel, out int deepestLevel);
        if (!inDungeon)
        {
            spawn = SurfaceSpawn(peerId, out atCampfire, out teamCampLost);
        }

        if (_bodies.TryGetValue(peerId, out var body)
            && body.GetNodeOrNull<PlayerInventory>("Inventory") is { } inventory)
        {
            if (inDungeon)
            {
                // dungeonLevel is shown one higher, so a death on level 0 of a 3-level route reads
                // "Level 1/3".
                inventory.Notify(deepestLevel > 1
                    ? $"You wake at the entrance of Level {dungeonLevel + 1}/{deepestLevel}."
                    : "You wake at the entrance of the chamber.");
            }
            else if (atCampfire)
            {
                inventory.Notify("You wake beside your campfire.");
            }
            else if (teamCampLost)
            {
                inventory.Notify("Your campfire is gone. You wake at your team's camp.");
                // The campfire is gone, so the player's remembered respawn point is cleared.
                inventory.ServerTellRespawn(null);
            }
        }
        string place = inDungeon ? $"at dungeon level {dungeonLevel + 1}/{deepestLevel}"
            : atCampfire ? "at their campfire"
            : teamCampLost ? "at the default spawn (campfire gone)" : "at the default spawn";
        GD.Print($"[host] respawning peer {peerId} {place} {spawn.Snapped(Vector3.One * 0.01f)}");
        OfficialStats!.Respawned(peerId, atCampfire);
        // This goes to every client first, and then the host moves its own copy.
        Rpc(MethodName.PlayerRespawned, peerId, spawn);

        // The spawn point is where the body is reckoned to be until it gets there.
        _sentTo[peerId] = (spawn, Time.GetTicksMsec());

        RespawnLocal(peerId, spawn);
    }

    /// <summary>Host: where a surface respawn takes this peer - their own campfire if they have one, otherwise a
    /// spawn point for their team.</summary>
    private Vector3 SurfaceSpawn(long peerId, out bool atCampfire, out bool lost)
    {
        atCampfire = false;
        lost = false;
        var spawn = Vector3.Zero;
        if (Host is { } host)
        {
            atCampfire = host.TryCampfireRespawn(peerId, out spawn, out lost);
        }
        if (!atCampfire && Runtime is not null)
        {
            // Every peer gets one of 8 spawn slots: peer 1234567 takes slot 7. Math.Abs keeps
            // negative ids in range, so -3 takes slot 3.
            Runtime.TryFindSpawn((int)(Math.Abs(peerId) % 8), Teams!.TeamOf(peerId), out spawn);
        }
        return spawn;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PlayerRespawned(long peerId, Vector3 spawnPosition)
    {
        if (FromHost())
        {
            RespawnLocal(peerId, spawnPosition);
        }
    }

    /// <remarks>Runs through <see cref="MoveBody"/>, so <see cref="CoverLocalMove"/> can cover this machine's own
    /// respawn.</remarks>
    private void RespawnLocal(long peerId, Vector3 spawnPosition)
    {
        MoveBody(peerId, "Respawning", () => ApplyRespawn(peerId, spawnPosition));
    }

    private void ApplyRespawn(long peerId, Vector3 spawnPosition)
    {
        if (!_bodies.TryGetValue(peerId, out var body) || body is not PlayerController player)
        {
            return;
        }

        player.Revive(spawnPosition);
        // Other machines' bodies are only revived. Input, the camera and the pickup targets follow
        // only this machine's own body.
        if (peerId != _net.LocalPeerId)
        {
            return;
        }

        LocalClient?.SetGameInputEnabled(true);
        Runtime?.FollowWith(player);
        Salvage!.Target = player;
        Furniture!.Target = player;
        Berries!.Target = player;
        Drops!.Target = player;
        Buildings!.Target = player;
    }

    private Node3D? SpawnBody(long peerId, string displayName, BodyType body, Appearance look, Vector3 position, float yaw)
    {
        // Spawning the same peer twice returns the existing body, so repeated spawn messages are
        // harmless.
        if (_bodies.TryGetValue(peerId, out var existing))
        {
            return existing;
        }
        var scenePath = new CharacterProfile { Body = body }.ScenePath;
        var packed = ResourceLoader.Load<PackedScene>(scenePath);
        if (packed?.Instantiate() is not PlayerController created)
        {
            GD.PrintErr($"GameSession: cannot spawn body for peer {peerId} from {scenePath}");
            return null;
        }

        bool isLocal = peerId == _net.LocalPeerId;
        created.Name = BodyName(peerId);
        created.PeerId = peerId;
        created.Position = position;
        created.Body = body;
        created.Appearance = look.Sanitised();
        // Only this machine's own body is simulated here.
        created.Simulated = isLocal;
        created.SetMeta(DisplayNameMeta, displayName);

        // Bodies with a peer id of zero or below belong to no connection, so the host (peer 1)
        // owns them.
        int PeerOwner;
        if (peerId > 0)
        {
            PeerOwner = (int)peerId;
        }
        else
        {
            PeerOwner = 1;
        }
        // The recursive flag reaches only children that exist now. The Net, Inventory and Vitals
        // nodes are added afterwards, so each of them sets its own authority.
        created.SetMultiplayerAuthority(PeerOwner, true);

        var netNode = new NetPlayer { Name = "Net" };
        netNode.SetMultiplayerAuthority(PeerOwner, true);
        created.AddChild(netNode);

        var inventory = new PlayerInventory { Name = "Inventory" };
        inventory.SetMultiplayerAuthority(PeerOwner, true);
        created.AddChild(inventory);

        var vitals = new PlayerVitals { Name = "Vitals" };
        vitals.SetMultiplayerAuthority(PeerOwner, true);
        created.AddChild(vitals);

        // The body enters the tree only after its authority is set, and SetFacing runs once it is
        // in the tree.
        PlayersRoot!.AddChild(created);

        created.SetFacing(yaw);

        GD.Print($"[net] spawned {displayName} peer={peerId} local={isLocal} at {position.Snapped(Vector3.One * 0.01f)}");

        _bodies[peerId] = created;

        if (isLocal)
        {
            LocalClient?.AttachToLocalBody(created);
            Runtime?.FollowWith(created);
            Salvage!.Target = created;
            Furniture!.Target = created;
            Berries!.Target = created;
            Drops!.Target = created;
            Buildings!.Target = created;
        }
        RosterChanged?.Invoke();
        return created;
    }

    private void DespawnBody(long peerId)
    {
        // The pickup targets are cleared before the body is freed, as the existing note says.
        if (peerId == _net.LocalPeerId)
        {
            // Decouple the local player's pickup target before the body is freed, so distance polls do not touch a freed node.
            Salvage!.Target = null;
            Furniture!.Target = null;
            Berries!.Target = null;
            Drops!.Target = null;
            Buildings!.Target = null;
        }

        // The away mark is dropped even when no body is known for the peer.
        _away.Remove(peerId);
        if (!_bodies.Remove(peerId, out var body))
        {
            return;
        }

        body.QueueFree();
        RosterChanged?.Invoke();
    }

    /// <summary>
    /// Every machine must derive the same node name for a peer, because RPCs address nodes by path;
    /// peer 42 becomes "P42".
    /// </summary>
    public static string BodyName(long peerId) => $"P{peerId}";

    public static string DisplayNameOf(Node body) =>
        body.HasMeta(DisplayNameMeta) ? body.GetMeta(DisplayNameMeta).AsString() : body.Name;

    public const string DisplayNameMeta = "display_name";

    public string LocalDisplayName() => _request.LocalCharacter?.Name ?? SessionName;

    /// <summary>
    /// Peer 1 is always the server in Godot's multiplayer API; outside an RPC the sender id is 0,
    /// so this is false.
    /// </summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    public static string Sanitise(string raw, int maxLength)
    {
        // A null input becomes empty, and line breaks become spaces so one message stays one line.
        // A 300-character result keeps its first 240 characters.
        string value = (raw ?? string.Empty).Replace("\n", " ").Replace("\r", " ").Trim();
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    // ====================================================== a reaching body is never past an edge ==

    /// <summary>
    /// Every physics frame of a running world: this machine holds its own body at the world's edge, and the host
    /// sends every living body found past the edge back to a spawn.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (State != SessionState.Running || Runtime is not { } rt)
        {
            return;
        }
        var preset = rt.Preset;

        // Every machine holds its own body at the edge. Only the host also sends bodies back.
        HoldLocalAtEdge(preset);

        if (!IsAuthority)
        {
            return;
        }
        foreach (var (peerId, body) in _bodies)
        {
            // Dead bodies are left where they are.
            if (body is PlayerController pc && !pc.IsDead
                && WorldEdge.Beyond(preset, pc.GlobalPosition))
            {
                ServerReturnFromEdge(
                    peerId, pc.GlobalPosition);
            }
        }
    }

    private Vector3? _lastInsideEdge;

    /// <summary>Remembers this machine's body's last position inside the edge and stops it past the edge
    /// (unless seated); a non-finite position is put back at that last position, or high above the centre.</summary>
    private void HoldLocalAtEdge(WorldPreset preset)
    {
        if (!_bodies.TryGetValue(_net.LocalPeerId, out var body)
            || body is not PlayerController pc || pc.IsDead)
        {
            return;
        }

        var position = pc.GlobalPosition;
        if (!WorldEdge.Beyond(preset, position))
        {
            _lastInsideEdge = position;
            return;
        }
        // A seated body is not stopped here. The host's return takes it out of its vehicle
        // instead.
        if (pc.IsSeated)
        {
            return;
        }
        if (!position.IsFinite())
        {
            // With no inside position on record, the body goes 200 m above the world's centre.
            position = _lastInsideEdge ?? new Vector3(0, 200, 0);
            pc.GlobalPosition = position;
        }
        pc.HaltMotion();
    }

    /// <summary>
    /// Per-peer cooldown on <see cref="ServerReturnFromEdge"/>, so a body still reported past the edge is not
    /// sent back again before the first return has landed.
    /// </summary>
    private readonly Dictionary<long, ulong> _edgeReturnedMs = new();
    private const ulong EdgeReturnCooldownMs = 3000;

    /// <summary>Host only: takes a body that went past the world's edge out of any vehicle and teleports it to
    /// its campfire or the default spawn, telling the player why.</summary>
    public void ServerReturnFromEdge(long peerId, Vector3 from)
    {
        if (!IsAuthority)
        {
            return;
        }
        ulong now = Time.GetTicksMsec();
        // A return at 10000 ms blocks another until 13000 ms, so a body still reported past the
        // edge at 11500 ms is left alone.
        if (_edgeReturnedMs.TryGetValue(peerId, out ulong last) && now - last < EdgeReturnCooldownMs)
        {
            return;
        }
        _edgeReturnedMs[peerId] = now;
        // The body is taken out of any vehicle before it is teleported.
        Vehicles?.ServerLeaveAll(peerId);

        var spawn = SurfaceSpawn(peerId, out bool atCampfire, out bool lost);
        if (_bodies.TryGetValue(peerId, out var body)
            && body.GetNodeOrNull<PlayerInventory>("Inventory") is { } inventory)
        {
            inventory.Notify(atCampfire
                ? "The storm at the edge of the world throws you back. You come to beside your campfire."
                : "The storm at the edge of the world throws you back. You come to at your team's camp.");
            if (lost)
            {
                inventory.ServerTellRespawn(null);
            }
        }
        string place = atCampfire ? "to their campfire" : "to the default spawn";
        GD.Print($"[host] peer {peerId} was past the edge of the world at "
                 + $"{(from.IsFinite() ? from.Snapped(Vector3.One * 0.01f) : from)}; "
                 + $"sending them {place} {spawn.Snapped(Vector3.One * 0.01f)}");
        ServerTeleport(peerId, spawn);
    }

    public enum SessionState { Connecting, Loading, Running, Closed }
}
