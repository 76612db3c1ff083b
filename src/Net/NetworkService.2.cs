/*
 * Wraps a Godot ENet multiplayer peer as a single autoloaded node that either hosts or joins a
 * game and tracks which of those it is doing in Status. StartHost and Connect each call Stop
 * first, build a fresh peer and install it on the scene's Multiplayer API only if creation
 * succeeds. The handlers subscribed in _Ready turn Godot's multiplayer signals into the public
 * events and status changes. While connecting, _Process counts elapsed time and gives up after ten
 * seconds. Host-only helpers expose per-peer address, ping and kicking.
 */
using Godot;

namespace Zalteno.Core.Net
{
    public sealed partial class NetworkService : Node
    {
        public enum ConnectionStatus { Offline, Hosting, Connecting, Connected }

        /// <summary>
        /// Throws until _Ready has registered the node, so callers must not use it from code that
        /// runs earlier.
        /// </summary>
        public static NetworkService Instance =>
            _instance ?? throw new System.InvalidOperationException("NetworkService autoload is not in the tree yet.");
        private static NetworkService _instance;

        public ConnectionStatus Status { get; private set; } = ConnectionStatus.Offline;
        /// <summary>
        /// Reports 0 whenever no peer is installed, rather than asking Multiplayer for an id.
        /// </summary>
        public long LocalPeerId => _peer == null ? 0 : Multiplayer.GetUniqueId();
        public bool IsAuthority => Status == ConnectionStatus.Hosting;
        public bool IsOnline => Status is ConnectionStatus.Hosting or ConnectionStatus.Connected;
        public int Port { get; private set; }
        public string RemoteAddress { get; private set; } = string.Empty;

        public event System.Action<long> PeerJoined;
        public event System.Action<long> PeerLeft;
        public event System.Action ConnectedToHost;
        public event System.Action<string> ConnectionFailed;
        public event System.Action<string> DisconnectedFromHost;

        private ENetMultiplayerPeer _peer;
        private float _connectTimer;

        public override void _Ready()
        {
            _instance = this;
            // Always mode keeps _Process, and with it the connect timeout, running while the tree
            // is paused.
            ProcessMode = ProcessModeEnum.Always;
            Multiplayer.PeerConnected += OnPeerConnected;
            Multiplayer.PeerDisconnected += OnPeerDisconnected;
            Multiplayer.ConnectedToServer += OnConnectedToServer;
            Multiplayer.ConnectionFailed += OnConnectionFailed;
            Multiplayer.ServerDisconnected += OnServerDisconnected;
        }

        public override void _ExitTree()
        {
            Multiplayer.PeerConnected -= OnPeerConnected;
            Multiplayer.PeerDisconnected -= OnPeerDisconnected;
            Multiplayer.ConnectedToServer -= OnConnectedToServer;
            Multiplayer.ConnectionFailed -= OnConnectionFailed;
            Multiplayer.ServerDisconnected -= OnServerDisconnected;
            // Only clears the static slot if it still points at this node, so a different
            // registered instance is not wiped.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public override void _Process(double delta)
        {
            // The timer advances only in Connecting, so reaching Connected or going Offline stops
            // the timeout check.
            if (Status != ConnectionStatus.Connecting)
            {
                return;
            }
            _connectTimer += (float)delta;
            if (_connectTimer >= 10f)
            {
                // The target is captured before Stop, because Stop resets RemoteAddress and Port;
                // without this the message would read ":0".
                string target = $"{RemoteAddress}:{Port}";
                Stop();
                ConnectionFailed?.Invoke($"No reply from {target} after {10f:0} s.");
            }
        }

        public Error StartHost(int port, int maxPlayers)
        {
            Stop();
            var peer = new ENetMultiplayerPeer();
            // Godot counts clients here, not the host. For example, maxPlayers 4 allows 3 clients,
            // and 0 or 1 still allows 1.
            Error err = peer.CreateServer(port, Mathf.Max(1, maxPlayers - 1));
            if (err != Error.Ok)
            {
                // On failure the new peer is closed and never installed, and the earlier Stop
                // leaves the service Offline with the error returned.
                peer.Close();
                return err;
            }
            _peer = peer;
            Multiplayer.MultiplayerPeer = peer;
            Status = ConnectionStatus.Hosting;
            Port = port;
            RemoteAddress = string.Empty;
            return Error.Ok;
        }

        public Error Connect(string address, int port)
        {
            Stop();
            var peer = new ENetMultiplayerPeer();
            Error err = peer.CreateClient(address, port);
            if (err != Error.Ok)
            {
                peer.Close();
                return err;
            }
            _peer = peer;
            Multiplayer.MultiplayerPeer = peer;
            Status = ConnectionStatus.Connecting;
            Port = port;
            RemoteAddress = address;
            // Resets the timeout so each attempt gets its own ten seconds.
            _connectTimer = 0f;
            return Error.Ok;
        }

        public void Stop()
        {
            if (_peer != null)
            {
                _peer.Close();
                _peer = null;
            }
            // Runs even without a peer, so calling Stop while already offline just resets every
            // field again.
            Multiplayer.MultiplayerPeer = null;
            Status = ConnectionStatus.Offline;
            Port = 0;
            RemoteAddress = string.Empty;
            _connectTimer = 0f;
        }

        public void Disconnect(long peerId, string reason)
        {
            // Kicking is only possible while hosting; otherwise the call does nothing.
            if (_peer == null || Status != ConnectionStatus.Hosting)
            {
                return;
            }
            GameSession.Current?.NotifyKicked(peerId, reason);
            // Flushing pushes queued packets, including anything NotifyKicked queued, before the
            // peer is dropped.
            _peer.Host.Flush();
            _peer.DisconnectPeer((int)peerId);
        }

        public string AddressOf(long peerId)
        {
            if (_peer == null || Status != ConnectionStatus.Hosting)
            {
                return string.Empty;
            }
            // Returns an empty string when not hosting or when no peer matches the id.
            return _peer.GetPeer((int)peerId)?.GetRemoteAddress() ?? string.Empty;
        }

        public int PingTo(long peerId)
        {
            if (_peer == null || Status == ConnectionStatus.Offline)
            {
                return -1;
            }
            ENetPacketPeer peer = _peer.GetPeer((int)peerId);
            if (peer != null)
            {
                // Round-trip time comes from ENet statistics; -1 means offline or unknown peer.
                return (int)peer.GetStatistic(ENetPacketPeer.PeerStatistic.RoundTripTime);
            }
            return -1;
        }

        private void OnPeerConnected(long id)
        {
            PeerJoined?.Invoke(id);
        }

        private void OnPeerDisconnected(long id)
        {
            PeerLeft?.Invoke(id);
        }

        private void OnConnectedToServer()
        {
            // Leaving Connecting also ends the timeout in _Process.
            Status = ConnectionStatus.Connected;
            ConnectedToHost?.Invoke();
        }

        private void OnConnectionFailed()
        {
            string target = $"{RemoteAddress}:{Port}";
            Stop();
            ConnectionFailed?.Invoke($"Could not reach {target}.");
        }

        private void OnServerDisconnected()
        {
            // Stop runs before the event, so handlers already see Offline.
            Stop();
            DisconnectedFromHost?.Invoke("The host closed the connection.");
        }
    }
}
