using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Net;

/// <summary>
/// One play session, hosted or joined. It owns the whole stack beneath it:
/// the world and its runtime, the host (if any), this machine's client, the
/// link to the master server, and every actor's body. Closing a session tears
/// all of that down cleanly, which is what makes host/join symmetric from the
/// programmer's point of view: one path in, one path out.
/// </summary>
public sealed partial class GameSession : Node
{
    public enum SessionState { Connecting, Loading, Running, Closed }

    public const string DisplayNameMeta = "display_name";

    public static GameSession Current { get; private set; }

    public SessionState State { get; private set; } = SessionState.Connecting;
    public string FailureReason { get; private set; } = string.Empty;

    public GameHost Host { get; private set; }
    public ServerListing Listing { get; private set; }
    public GameClient LocalClient { get; private set; }
    public WorldDefinition World { get; private set; }
    public int WorldSeed { get; private set; }
    public string SessionName { get; private set; } = "Zalteno";
    public int MaxPlayers { get; private set; } = 8;
    public string WorldPresetId { get; private set; } = "archipelago";
    /// <summary>One difficulty for the whole session, fixed at launch. On a
    /// host it comes from the session request; a guest takes the host's word,
    /// which is also why a late joiner sees the host's numbers on their HUD.</summary>
    public Difficulty Difficulty { get; private set; }
    /// <summary>Fires on every machine once the world node is in the tree, so
    /// menus can tell players when a freshly launched session is really playable
    /// instead of leaving them at a screen that looks finished too early.</summary>
    public event Action WorldReady;
    /// <summary>Fires with the sender's name and the text of every chat line
    /// this machine receives.</summary>
    public event Action<string, string> ChatReceived;
    /// <summary>Fires whenever a body joins or leaves the session.</summary>
    public event Action RosterChanged;
    public WorldRuntime Runtime { get; private set; }
    public Node3D WorldRoot { get; private set; }
    public Node PlayersRoot { get; private set; }
    public DropField Drops { get; private set; }
    public BuildField Buildings { get; private set; }
    public FellField Felling { get; private set; }
    public MineField Mining { get; private set; }
    public StoneField Quarry { get; private set; }
    public SalvageField Salvage { get; private set; }
    public AnimalField Animals { get; private set; }
    public HordeDirector Horde { get; private set; }
    public bool IsAuthority => Host != null;

    private readonly Dictionary<long, Node3D> _bodies = new();

    public IReadOnlyDictionary<long, Node3D> Bodies => _bodies;

    /// <summary>Fires exactly once, with a short reason, when the session ends
    /// for any reason: the host left, the link died, a request was refused.</summary>
    public event Action<string> Closed;

    /// <summary>
    /// Starts a session and returns it, still connecting. Joining hands back
    /// before the host has been reached: the world is entered from the
    /// handshake, and <see cref="Closed"/> is the way the outcome arrives.
    /// Null means the session could not even begin, and <paramref name="error"/>
    /// says why.
    /// </summary>
    public static GameSession Launch(SceneTree tree, SessionRequest request, out string error)
    {
        error = string.Empty;
        // Only one session runs at a time and NetworkService is shared, so the old session is torn
        // down before the link is reused.
        Current?.Leave();

        NetworkService net = NetworkService.Instance;
        Error err = request.Role == SessionRole.Host
            ? net.StartHost(request.Port, request.MaxPlayers)
            : net.Connect(request.Address, request.Port);
        if (err != Error.Ok)
        {
            error = request.Role == SessionRole.Host
                ? $"Could not listen on port {request.Port}: {err}. Is another server already running?"
                : $"Could not open a connection to {request.Address}:{request.Port}: {err}.";
            // Resets the shared link so the next Launch starts from a stopped service.
            net.Stop();
            return null;
        }

        // Always keeps the session processing while the tree is paused.
        var session = new GameSession { Name = "Session", _request = request, ProcessMode = ProcessModeEnum.Always };
        Current = session;
        // Deferred: a session is usually launched from a menu that is about to
        // free itself, and Godot forbids adding a node while the tree is busy
        // with that kind of notification.
        tree.Root.CallDeferred(Node.MethodName.AddChild, session);
        return session;
    }

    private SessionRequest _request;
    private NetworkService _net;

    public override void _Ready()
    {
        _net = NetworkService.Instance;

        PlayersRoot = new Node { Name = "Players" };
        AddChild(PlayersRoot);

        Drops = new DropField { Name = "Drops", Session = this };
        AddChild(Drops);

        Buildings = new BuildField { Name = "Buildings", Session = this };
        AddChild(Buildings);

        Felling = new FellField { Name = "Felling", Session = this };
        AddChild(Felling);

        Mining = new MineField { Name = "Mining", Session = this };
        AddChild(Mining);

        Quarry = new StoneField { Name = "Quarry", Session = this };
        AddChild(Quarry);

        Salvage = new SalvageField { Name = "Salvage", Session = this };
        AddChild(Salvage);

        Animals = new AnimalField { Name = "Animals", Session = this };
        AddChild(Animals);

        Horde = new HordeDirector { Name = "HordeDirector", Session = this };
        AddChild(Horde);

        _net.PeerJoined += OnPeerJoined;
        _net.PeerLeft += OnPeerLeft;
        _net.ConnectedToHost += OnConnectedToHost;
        _net.ConnectionFailed += Close;
        _net.DisconnectedFromHost += Close;

        // A guest builds nothing yet; it waits for OnConnectedToHost and then the handshake.
        if (_request.Role == SessionRole.Host)
        {
            BeginHosting();
        }
    }

    public override void _ExitTree()
    {
        // NetworkService outlives the session, so its handlers are removed here.
        _net.PeerJoined -= OnPeerJoined;
        _net.PeerLeft -= OnPeerLeft;
        _net.ConnectedToHost -= OnConnectedToHost;
        _net.ConnectionFailed -= Close;
        _net.DisconnectedFromHost -= Close;
        // Launch sets Current to a new session before the old one leaves the tree, so it is
        // cleared only if it still points here.
        if (Current == this)
        {
            Current = null;
        }
    }

    // ---------------------------------------------------------------- lifecycle

    /// <summary>Ends the session and returns to the menus. Everything the
    /// session owns goes with it, including the enet link.</summary>
    public void Leave(string reason = "")
    {
        if (State == SessionState.Closed)
        {
            return;
        }
        Close(reason);
    }

    private void Close(string reason)
    {
        if (State == SessionState.Closed)
        {
            return;
        }
        // Marked closed before any teardown, so any re-entry into Close from the steps below
        // returns at once and Closed fires only once.
        State = SessionState.Closed;
        FailureReason = reason;

        // The world save and inventory flush come before the host shuts down and the link stops.
        Runtime?.Save("auto");
        LocalClient?.FlushInventory();
        Host?.Shutdown();
        _net.Stop();

        // Listeners hear of the close while the node still exists; QueueFree frees it at the end
        // of the frame.
        Closed?.Invoke(reason);
        QueueFree();
    }

    // ------------------------------------------------------------------ chat

    /// <summary>
    /// Sends a chat line from this machine: as a request to the host when
    /// joining, or straight out when hosting. The host trims the text and
    /// broadcasts it either way, so one path serves both roles.
    /// </summary>
    public void SendChat(string text)
    {
        // Empty lines are dropped. The host sanitises again on arrival, so this bound only keeps
        // an oversized line off the wire.
        string trimmed = Sanitise(text, 240);
        if (trimmed.Length == 0)
        {
            return;
        }
        if (IsAuthority)
        {
            BroadcastChat(LocalDisplayName(), trimmed);
        }
        else
        {
            RpcId(1, MethodName.SubmitChat, trimmed);
        }
    }

    /// <summary>Host side: stamps a line with whoever the sender is and sends
    /// it to every machine, itself included.</summary>
    public void BroadcastChat(string from, string text)
    {
        if (!IsAuthority)
        {
            return;
        }
        // Rpc skips the calling machine, so the host delivers its own copy directly.
        Rpc(MethodName.ChatLine, from, text);
        DeliverChat(from, text);
    }

    // ------------------------------------------------------------- handshake

    /// <summary>Whether this session runs a password, so the handshake opens
    /// with a challenge. The host is the one that knows.</summary>
    public bool PasswordRequired => IsAuthority && _request.Password.Length > 0;

    /// <summary>Host side: does the answer to <paramref name="nonce"/> prove
    /// knowledge of the password? Trivially true when there is none.</summary>
    public bool CheckPassword(string nonce, string proof)
    {
        return !PasswordRequired || JoinPassword.Verify(_request.Password, nonce, proof);
    }

    public void SendJoinChallenge(long peerId, string nonce, bool passwordRequired)
    {
        if (IsAuthority)
        {
            RpcId(peerId, MethodName.JoinChallenge, nonce, passwordRequired);
        }
    }

    // ------------------------------------------------------------------ host

    public void AcceptJoin(long peerId)
    {
        if (IsAuthority)
        {
            // Difficulty travels as an int and is turned back with DifficultyRules.FromInt on the
            // guest.
            RpcId(peerId, MethodName.JoinAccepted, World.Id, SessionName, MaxPlayers, WorldSeed,
                WorldPresetId, WorldDefinition.GeneratorVersion, (int)Difficulty);
        }
    }

    public void RejectJoin(long peerId, string reason)
    {
        if (IsAuthority)
        {
            RpcId(peerId, MethodName.JoinRejected, reason);
        }
    }

    /// <summary>Politely tells a peer why it is being removed, just before the
    /// host drops the link, so the reason survives the disconnect: a silent
    /// drop would leave the kicked player looking at a generic message.</summary>
    public void NotifyKicked(long peerId, string reason)
    {
        // The host's own player, peer 1, never gets a kick notice.
        if (IsAuthority && peerId != 1)
        {
            RpcId(peerId, MethodName.KickNotice, reason);
        }
    }

    private void BeginHosting()
    {
        World = WorldCatalog.Resolve(_request.WorldId);
        SessionName = _request.SessionName;
        MaxPlayers = _request.MaxPlayers;
        WorldPresetId = _request.PresetId;
        Difficulty = _request.Difficulty;
        // Rules are applied before the world loads; the guest does the same in JoinAccepted.
        DifficultyRules.Use(Difficulty);
        // A request seed of 0 means pick one. Masking with int.MaxValue clears the sign bit so the
        // cast is never negative: 0xFFFFFFFF becomes 2147483647.
        WorldSeed = _request.Seed != 0 ? (int)_request.Seed : (int)(GD.Randi() & int.MaxValue);

        // LoadWorld has already closed the session on failure.
        if (!LoadWorld())
        {
            return;
        }

        Host = new GameHost { Name = "Host", Session = this };
        AddChild(Host);

        Listing = new ServerListing
        {
            Name = "Listing",
            Session = this,
            Public = _request.Public,
            InviteCode = MasterServer.InviteCodeFor(World.Id, WorldSeed, WorldPresetId, _request.Port)
        };
        AddChild(Listing);

        // Saved field state and world items are loaded once Host exists and before the host's own
        // player is admitted.
        Felling.Load();
        Salvage.Load();
        Host.SpawnWorldItems();

        // Hosting and playing at once: the host is also a player, entered
        // before anyone else can connect.
        if (_request.LocalCharacter != null)
        {
            LocalClient = new GameClient { Name = "Client", Session = this, Character = _request.LocalCharacter };
            AddChild(LocalClient);
            Host.AdmitLocalHostPlayer(PlayerAccount.Current.Id, _request.LocalCharacter,
                InventoryFile.Load(PlayerAccount.Current.Id, _request.LocalCharacter.Id));
        }

        // Running is set only after the world and the local player are in place.
        State = SessionState.Running;
        WorldReady?.Invoke();
        RosterChanged?.Invoke();
    }

    /// <summary>
    /// Builds the world node. Every machine does this itself, from the same
    /// (World, WorldSeed), so a guest sees the very terrain the host gets,
    /// including the resources keyed on it. Nothing about the world is ever
    /// shipped; agreeing on a seed is the whole of it.
    /// </summary>
    private bool LoadWorld()
    {
        State = SessionState.Loading;
        PackedScene scene = ResourceLoader.Load<PackedScene>(World.ScenePath, null, ResourceLoader.CacheMode.Reuse);
        // Fails both for a missing scene and for a scene whose root is not a Node3D; Close has
        // then ended the session, so callers just return.
        if (scene?.Instantiate() is not Node3D instance)
        {
            Close($"World '{World.Id}' could not be loaded from {World.ScenePath}.");
            return false;
        }

        instance.Name = "World";
        WorldRoot = instance;

        if (instance is WorldRuntime runtime)
        {
            runtime.Initialise(WorldSeed, WorldPresetId);
            // Seed, preset and authority are set before AddChild, so the runtime has them when its
            // _Ready runs.
            runtime.IsAuthority = _request.Role == SessionRole.Host;
            Runtime = runtime;
        }

        AddChild(instance);
        // First among the session's children, so the world comes before the fields, host and
        // players in tree order.
        MoveChild(instance, 0);
        return true;
    }

    private void OnPeerJoined(long peerId)
    {
        Host?.OnPeerConnected(peerId);
    }

    private void OnPeerLeft(long peerId)
    {
        Host?.OnPeerDisconnected(peerId);
    }

    private void OnConnectedToHost()
    {
        // A joining session cannot proceed without a character, and this fails at connection time.
        CharacterProfile profile = _request.LocalCharacter
            ?? throw new InvalidOperationException("A joining session needs a character.");
        LocalClient = new GameClient { Name = "Client", Session = this, Character = profile };
        AddChild(LocalClient);
        // Nothing to send yet: the host opens the handshake with a challenge
        // (JoinChallenge), which carries its password requirement, and the
        // client answers it (SubmitJoinRequest) with the proof attached.
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void JoinChallenge(string nonce, bool passwordRequired)
    {
        // LocalClient is null until OnConnectedToHost has run, and a session past Connecting has
        // already been answered.
        if (!FromHost() || State != SessionState.Connecting || LocalClient == null)
        {
            return;
        }
        if (passwordRequired && _request.Password.Length == 0)
        {
            // A password-free client clicked Join on a locked server: say so
            // and stop, rather than sending the host a join request it would
            // only bounce back with the same message and a counter ticking up.
            Close("This server needs a password. Enter it on the join screen and try again.");
            return;
        }
        CharacterProfile profile = LocalClient.Character;
        string proof = passwordRequired ? JoinPassword.Proof(_request.Password, nonce) : string.Empty;
        string playerId = PlayerAccount.Current.Id;
        // With no saved inventory an empty dictionary is sent, and SubmitJoinRequest turns a count
        // of 0 back into null for the host.
        Godot.Collections.Dictionary bag = InventoryFile.Load(playerId, profile.Id) ?? new Godot.Collections.Dictionary();
        // The leading 1 fills the protocolVersion parameter of SubmitJoinRequest.
        RpcId(1, MethodName.SubmitJoinRequest, 1, profile.Name, (int)profile.Body,
            playerId, profile.Id, profile.Look.ToWire(), bag, proof);
    }

    // ----------------------------------------------------------------- RPCs

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitJoinRequest(int protocolVersion, string name, int body, string playerId,
        string characterId, string look, Godot.Collections.Dictionary bag, string proof)
    {
        if (Host == null)
        {
            return;
        }
        // The sender is taken from the link, never from the arguments, so a client cannot speak
        // for another peer.
        Host.HandleJoinRequest(Multiplayer.GetRemoteSenderId(), protocolVersion, name, body,
            playerId, characterId, look, bag.Count > 0 ? bag : null, proof);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitChat(string text)
    {
        if (Host == null)
        {
            return;
        }
        int sender = Multiplayer.GetRemoteSenderId();
        // A peer not yet admitted as a player cannot chat.
        if (Host.TryGetPlayer(sender, out PlayerSession player))
        {
            // Sanitised again here because the text arrived from a client.
            BroadcastChat(player.DisplayName, Sanitise(text, 240));
        }
        else
        {
            GD.PrintErr($"[host] SubmitChat from unknown peer {sender}: {text}");
        }
    }

    /// <summary>Host says hello: enter world <paramref name="worldId"/>, with
    /// <paramref name="seed"/> of generator <paramref name="generatorVersion"/>
    /// under preset <paramref name="presetId"/>, at difficulty
    /// <paramref name="difficulty"/>. The version and preset both have to
    /// match, because either one changes what the same seed means.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void JoinAccepted(string worldId, string sessionName, int maxPlayers, int seed, string presetId,
        int generatorVersion, int difficulty)
    {
        // Only a session still connecting may accept, so a repeated acceptance cannot load a
        // second world.
        if (!FromHost() || State != SessionState.Connecting)
        {
            return;
        }
        if (!WorldCatalog.TryResolve(worldId, out WorldDefinition definition))
        {
            Close($"The host is running world '{worldId}', which this build does not have.");
            return;
        }
        // Only generator version 3 is accepted here; any other version would turn the same seed
        // into different terrain.
        if (generatorVersion != 3)
        {
            Close($"The host generates worlds with version {generatorVersion}; this build uses " +
                $"version {3}. Update to play together.");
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
        // Same order as the host: rules first, then the world.
        Difficulty = DifficultyRules.FromInt(difficulty);
        DifficultyRules.Use(Difficulty);
        if (!LoadWorld())
        {
            return;
        }
        // Guests raise no RosterChanged here; SpawnBody raises it as bodies arrive.
        State = SessionState.Running;
        WorldReady?.Invoke();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void JoinRejected(string reason)
    {
        if (FromHost())
        {
            Close(reason);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void KickNotice(string reason)
    {
        if (FromHost())
        {
            // An empty reason still gets a readable message.
            Close(reason.Length > 0 ? "Disconnected: " + reason : "Disconnected by the host.");
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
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

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnPlayerBody(long peerId, string displayName, int body, string look, Vector3 position, float yaw)
    {
        if (!FromHost())
        {
            return;
        }
        SpawnBody(peerId, displayName, (BodyType)body, Appearance.FromWire(look, (BodyType)body), position, yaw);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DespawnPlayerBody(long peerId)
    {
        if (!FromHost())
        {
            return;
        }
        DespawnBody(peerId);
    }

    // ------------------------------------------------------------ host-side API

    /// <summary>
    /// Host only: puts a player's body in the world, tells every client about
    /// it, and equips it with the items it had when it last logged out.
    /// </summary>
    public void SpawnPlayerEverywhere(PlayerSession player, Vector3 position, float yaw,
        Godot.Collections.Dictionary savedBag = null, Godot.Collections.Dictionary savedVitals = null)
    {
        if (!IsAuthority)
        {
            return;
        }
        // Clients are told first; the host then builds its own copy, which Rpc alone would not do.
        Rpc(MethodName.SpawnPlayerBody, player.PeerId, player.DisplayName, (int)player.Body, player.Look.ToWire(), position, yaw);

        // Body3D is null if the body scene failed to load; the restores below then do nothing.
        player.Body3D = SpawnBody(player.PeerId, player.DisplayName, player.Body, player.Look, position, yaw);

        // The inventory sits on the body, so it is found from the node rather
        // than looked up by id. Server and every client were told the same
        // peer is its authority just above, so the RPCs from these calls
        // agree about who may answer them.
        PlayerInventory inventory = player.Body3D?.GetNodeOrNull<PlayerInventory>("Inventory");
        if (inventory != null)
        {
            // Without a saved bag the body gets the starting kit instead.
            if (savedBag != null)
            {
                inventory.ServerRestore(savedBag);
            }
            else
            {
                inventory.ServerGrantStartingKit();
            }
        }
        if (savedVitals != null)
        {
            PlayerVitals vitals = player.Body3D?.GetNodeOrNull<PlayerVitals>("Vitals");
            vitals?.ServerRestore(savedVitals);
        }
    }

    /// <summary>
    /// Host only: a freshly connected client has to be shown everyone who is
    /// already here, because the spawn RPC above only reaches peers that are
    /// connected at the moment it fires.
    /// </summary>
    public void SendExistingBodiesTo(long peerId, IEnumerable<PlayerSession> players)
    {
        if (!IsAuthority)
        {
            return;
        }
        foreach (PlayerSession player in players)
        {
            // The new peer's own body is skipped, as are players whose body failed to spawn.
            if (player.PeerId != peerId && player.Body3D != null)
            {
                // Bodies that are not a PlayerController are sent facing yaw 0.
                float yaw = player.Body3D is PlayerController controller ? controller.ModelYaw : 0.0f;
                RpcId(peerId, MethodName.SpawnPlayerBody, player.PeerId, player.DisplayName, (int)player.Body, player.Look.ToWire(), player.Body3D.GlobalPosition, yaw);
            }
        }
    }

    public void DespawnPlayerEverywhere(long peerId)
    {
        if (!IsAuthority)
        {
            return;
        }
        Rpc(MethodName.DespawnPlayerBody, peerId);
        DespawnBody(peerId);
    }

    /// <summary>Asks the host to put this machine's body back at its spawn
    /// point. The host decides where, then tells every machine.</summary>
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

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitRespawn()
    {
        long peerId = Multiplayer.GetRemoteSenderId();
        // A sender id of 0 means the call did not arrive over the network, so only remote requests
        // pass; the host's own respawn goes through RequestRespawn.
        if (IsAuthority && peerId > 0)
        {
            ServerRespawnPlayer(peerId);
        }
    }

    public void ServerRespawnPlayer(long peerId)
    {
        if (!IsAuthority)
        {
            return;
        }
        // Stays at the origin if neither a campfire nor the runtime supplies a position.
        Vector3 spawnPosition = Vector3.Zero;
        bool campfireGone = false;
        // Host?. yields a nullable bool, so a missing host counts as no campfire respawn.
        bool usedCampfire = Host?.TryCampfireRespawn(peerId, out spawnPosition, out campfireGone) == true;
        // Slots run 0 to 7 and repeat every 8 peer ids, so peers 2 and 10 share slot 2.
        if (!usedCampfire && Runtime != null)
        {
            // Each peer gets its own spawn slot, so players respawning
            // together do not land on top of one another.
            Runtime.TryFindSpawn((int)(Math.Abs(peerId) % 8), out spawnPosition);
        }
        if (_bodies.TryGetValue(peerId, out Node3D body))
        {
            PlayerInventory inventory = body.GetNodeOrNull<PlayerInventory>("Inventory");
            if (inventory != null)
            {
                if (usedCampfire)
                {
                    inventory.Notify("You wake beside your campfire.");
                }
                else if (campfireGone)
                {
                    inventory.Notify("Your campfire is gone. You wake on the shore.");
                }
            }
        }
        GD.Print($"[host] respawning peer {peerId} {(usedCampfire ? "at their campfire" : campfireGone ? "at the default spawn (campfire gone)" : "at the default spawn")} {spawnPosition.Snapped(Vector3.One * 0.01f)}");
        // The RPC attribute does not set CallLocal, so Rpc reaches only the other peers; the host
        // applies the respawn to itself on the next line.
        Rpc(MethodName.PlayerRespawned, peerId, spawnPosition);
        RespawnLocal(peerId, spawnPosition);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PlayerRespawned(long peerId, Vector3 spawnPosition)
    {
        if (!FromHost())
        {
            return;
        }
        RespawnLocal(peerId, spawnPosition);
    }

    private void RespawnLocal(long peerId, Vector3 spawnPosition)
    {
        // Unknown peers and bodies that are not a PlayerController are ignored.
        if (!_bodies.TryGetValue(peerId, out Node3D body) || body is not PlayerController controller)
        {
            return;
        }
        controller.Revive(spawnPosition);
        // Only the respawning player's own machine gets input back and the camera refollowed.
        if (peerId == _net.LocalPeerId)
        {
            LocalClient?.SetGameInputEnabled(true);
            Runtime?.FollowWith(controller);
            Salvage.Target = controller;
        }
    }

    // ---------------------------------------------------------- body helpers

    private Node3D SpawnBody(long peerId, string displayName, BodyType body, Appearance look,
        Vector3 position, float yaw)
    {
        // Spawn is idempotent per peer: a stale or duplicated arrival must not
        // stack a second body on the same id. Godot names a *child* with a
        // numeric suffix when its name collides, which would burn the clean
        // "P{peer}" name the whole session relies on, so check first.
        if (_bodies.TryGetValue(peerId, out Node3D existing))
        {
            return existing;
        }

        // The profile exists only to map the body type to its scene path.
        CharacterProfile profile = new() { Body = body };
        PackedScene scene = ResourceLoader.Load<PackedScene>(profile.ScenePath, null, ResourceLoader.CacheMode.Reuse);
        if (scene?.Instantiate() is not PlayerController controller)
        {
            GD.PrintErr($"GameSession: cannot spawn body for peer {peerId} from {profile.ScenePath}");
            return null;
        }

        bool local = peerId == _net.LocalPeerId;
        controller.Name = BodyName(peerId);
        controller.Position = position;
        controller.Body = body;
        controller.Appearance = look.Sanitised();
        // Only the owning machine simulates the body; the others just show it.
        controller.Simulated = local;
        controller.SetMeta(DisplayNameMeta, displayName);
        controller.SetMultiplayerAuthority((int)peerId);

        NetPlayer net = new() { Name = "Net" };
        net.SetMultiplayerAuthority((int)peerId);
        controller.AddChild(net);

        // The inventory rides on the body for the same reason the position
        // does: every machine already replicates the body, so the loot
        // travels with it instead of with a message someone has to build.
        // Its authority is the player's peer, the client being the one that
        // drives it; the server still owns every grant and move that matters.
        PlayerInventory inventory = new() { Name = "Inventory" };
        inventory.SetMultiplayerAuthority((int)peerId);
        controller.AddChild(inventory);

        // Vitals ride on the body the same way and for the same reason; the
        // server is authoritative, the client only displays and asks.
        PlayerVitals vitals = new() { Name = "Vitals" };
        vitals.SetMultiplayerAuthority((int)peerId);
        controller.AddChild(vitals);

        // Added to the tree after its Net, Inventory and Vitals children and their authority are
        // set, so they are in place when it enters the tree.
        PlayersRoot.AddChild(controller);
        controller.SetFacing(yaw);
        GD.Print($"[net] spawned {displayName} peer={peerId} local={local} " +
            $"at {position.Snapped(Vector3.One * 0.01f)}");

        // Recorded only on success, so a failed spawn leaves the peer free for a later attempt.
        _bodies[peerId] = controller;

        if (local)
        {
            LocalClient?.AttachToLocalBody(controller);
            Runtime?.FollowWith(controller);
            Salvage.Target = controller;
        }
        RosterChanged?.Invoke();
        return controller;
    }

    private void DespawnBody(long peerId)
    {
        // Unknown peers are ignored, so a repeated despawn does nothing.
        if (!_bodies.Remove(peerId, out Node3D body))
        {
            return;
        }
        body.QueueFree();
        RosterChanged?.Invoke();
    }

    // Body nodes are named from the peer id, never from the player's chosen
    // name, so a node name is an address rather than display text.
    public static string BodyName(long peerId) => $"P{peerId}";

    /// <summary>
    /// The player's chosen name for a body, kept as metadata rather than the
    /// node name. Falls back to the node name so callers need not care which
    /// kind of body they were handed.
    /// </summary>
    public static string DisplayNameOf(Node body)
    {
        return body.HasMeta(DisplayNameMeta) ? body.GetMeta(DisplayNameMeta).AsString() : (string)body.Name;
    }

    // -------------------------------------------------------------- helpers

    public string LocalDisplayName() => _request.LocalCharacter?.Name ?? SessionName;

    /// <summary>
    /// Peer 1 is always the server in Godot's high-level multiplayer, and GetRemoteSenderId returns
    /// 0 outside an incoming RPC. Every RPC here is AnyPeer, so this check is what limits the
    /// host-to-client calls to the host.
    /// </summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    /// <summary>Host side: trims, strips line breaks, and bounds the text.</summary>
    public static string Sanitise(string raw, int maxLength)
    {
        string clean = (raw ?? string.Empty).Replace("\n", " ").Replace("\r", " ").Trim();
        // Example: " hi\nthere " becomes "hi there", and null becomes an empty string. The length
        // bound counts UTF-16 chars.
        return clean.Length <= maxLength ? clean : clean.Substring(0, maxLength);
    }
}
