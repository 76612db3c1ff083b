using System;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Net;

public sealed partial class NetworkService : Node
{
	public enum ConnectionStatus
	{
		Offline,
		Hosting,
		Connecting,
		Connected,
	}

	/// <summary>
	/// Default time a peer's silence is tolerated before it is timed out. Godot's own
	/// defaults are too short for a card game: a player sitting on their hand
	/// sends no client packets for a while, so the host would time them out.
	/// </summary>
	private const int SilenceMinMs = 30_000;
	private const int SilenceMaxMs = 60_000;

	public static NetworkService Instance => _instance ?? throw new InvalidOperationException("NetworkService autoload is not in the tree yet.");

	private static NetworkService? _instance;

	public event Action<long>? PeerJoined;

	public event Action<long>? PeerLeft;

	public event Action? ConnectedToHost;

	/// <summary>A dial attempt failed and another is about to be made - (try, of, reason), 1-based try.</summary>
	public event Action<int, int, string>? ConnectRetrying;

	public event Action<string>? ConnectionFailed;

	public event Action<string>? DisconnectedFromHost;

	public ConnectionStatus Status { get; private set; } = ConnectionStatus.Offline;

	/// <summary>
	/// A local-only game reports the offline peer's id; with no peer at all this is 0.
	/// </summary>
	public long LocalPeerId => _peer is null && !LocalOnly ? 0 : Multiplayer.GetUniqueId();

	public bool LocalOnly { get; private set; }

	public bool IsAuthority => Status == ConnectionStatus.Hosting;

	public bool IsOnline => Status is ConnectionStatus.Hosting or ConnectionStatus.Connected;

	public int Port { get; private set; }

	/// <summary>The host's address, for diagnostics.</summary>
	public string RemoteAddress { get; private set; } = string.Empty;

	public string RemoteLabel { get; private set; } = string.Empty;

	private ENetMultiplayerPeer? _peer;

	private float _connectTimer;

	private int _connectRetry;

	private float _retryWait;

	public override void _Ready()
	{
		_instance = this;
		// Always, so the join timers keep running while the tree is paused.
		ProcessMode = ProcessModeEnum.Always;
		Quitting.ListenForStopSignals(GetTree());

		Multiplayer.PeerConnected += OnPeerConnected;
		Multiplayer.PeerDisconnected += OnPeerDisconnected;
		Multiplayer.ConnectedToServer += OnConnectedToServer;
		Multiplayer.ConnectionFailed += OnConnectionFailed;
		Multiplayer.ServerDisconnected += OnServerDisconnected;
	}

	/// <summary>Drives the dial back-off and the connect timeout while a join is in progress.</summary>
	public override void _Process(double delta)
	{
		if (Status != ConnectionStatus.Connecting)
		{
			return;
		}

		if (_peer is null)
		{
			// The dial back-off between attempts.

			_retryWait -= (float)delta;

			if (_retryWait <= 0f)
			{
				Redial();
			}

			return;
		}

		_connectTimer += (float)delta;

		// The timeout restarts on each dial, so a host that never answers fails after about 4 × 10
		// s plus 3 × 2 s of waits, 46 s in all.
		if (_connectTimer >= NetProtocol.ConnectTimeout)
		{
			AttemptFailed($"No reply from {RemoteLabel} after 10 s.");
		}
	}

	public override void _ExitTree()
	{
		Multiplayer.PeerConnected -= OnPeerConnected;
		Multiplayer.PeerDisconnected -= OnPeerDisconnected;
		Multiplayer.ConnectedToServer -= OnConnectedToServer;
		Multiplayer.ConnectionFailed -= OnConnectionFailed;
		Multiplayer.ServerDisconnected -= OnServerDisconnected;

		// This clears the static only if it still points at this node.
		if (_instance == this)
		{
			_instance = null;
		}

		Quitting.QuiesceRuntime();
	}

	/// <summary>Runs on the ENet backend. Validates port synchronously.</summary>
	public Error StartHost(int port, int maxPlayers)
	{
		Stop();

		ENetMultiplayerPeer peer = new();
		// The host counts as one of maxPlayers, so ENet gets the rest as client slots: 4 players
		// allow 3 clients. Values of 1 or less still open one slot.
		Error error = peer.CreateServer(port, Mathf.Max(1, maxPlayers - 1));

		if (error != Error.Ok)
		{
			peer.Close();

			return error;
		}

		_peer = peer;
		Multiplayer.MultiplayerPeer = peer;
		Status = ConnectionStatus.Hosting;
		Port = port;
		RemoteAddress = string.Empty;
		RemoteLabel = string.Empty;

		return Error.Ok;
	}

	/// <summary>Runs on every backend. Host-only, no peer held, no port bound.</summary>
	public void StartLocalOnly()
	{
		Stop();

		Multiplayer.MultiplayerPeer = new OfflineMultiplayerPeer();
		Status = ConnectionStatus.Hosting;
		LocalOnly = true;
		Port = 0;
		RemoteAddress = string.Empty;
		RemoteLabel = string.Empty;
	}

	/// <summary>
	/// Runs on the ENet backend. Dialed immediately, and retried up to three times so a
	/// host process that is still standing up doesn't fail the join at once; only after
	/// that many failures is <see cref="ConnectionFailed"/> raised.
	/// </summary>
	public Error Connect(string address, int port, string label)
	{
		// Stop also zeroes the retry counter, so this dial logs as attempt 1/4.
		Stop();

		Error error = Dial(address, port);

		if (error == Error.Ok)
		{
			// A synchronous CreateClient error leaves the service Offline and goes back to the
			// caller; it is not retried.
			Status = ConnectionStatus.Connecting;
			Port = port;
			RemoteAddress = address;
			RemoteLabel = label;
		}

		return error;
	}

	private Error Dial(string address, int port)
	{
		GD.Print($"[net] Dialing {address}:{port} (attempt {_connectRetry + 1}/4)...");

		ENetMultiplayerPeer peer = new();
		Error error = peer.CreateClient(address, port);

		if (error != Error.Ok)
		{
			GD.PrintErr($"[net] CreateClient failed: {error}");
			peer.Close();

			return error;
		}

		_peer = peer;
		Multiplayer.MultiplayerPeer = peer;
		// Id 1 is the server link, so the longer silence limit is set before the handshake
		// completes.
		AllowSilence(1);
		_connectTimer = 0f;

		return Error.Ok;
	}

	private void Redial()
	{
		Error error = Dial(RemoteAddress, Port);

		if (error != Error.Ok)
		{
			AttemptFailed($"Could not open a connection to {RemoteLabel}: {error}.");
		}
	}

	private void AttemptFailed(string reason)
	{
		// The counter holds failed attempts so far, so the fourth failure (first dial plus three
		// retries) gives up.
		if (_connectRetry >= NetProtocol.ConnectRetries)
		{
			// Stop runs before the event, so handlers see Offline and can start a new join.
			Stop();

			string message = $"{reason} Gave up after 4 attempts.";

			GD.Print($"[net] join failed: {message}");
			ConnectionFailed?.Invoke(message);

			return;
		}

		// Status stays Connecting with no peer, which makes _Process count down the 2 s wait and
		// then call Redial.
		_peer?.Close();
		_peer = null;
		Multiplayer.MultiplayerPeer = null;

		_connectRetry++;
		_retryWait = NetProtocol.ConnectRetryDelay;

		GD.Print($"[net] join attempt failed ({reason}); retry {_connectRetry}/3");
		ConnectRetrying?.Invoke(_connectRetry, NetProtocol.ConnectRetries, reason);
	}

	public void Stop()
	{
		if (_peer is not null)
		{
			_peer.Close();
			_peer = null;
		}

		Multiplayer.MultiplayerPeer = null;
		Status = ConnectionStatus.Offline;
		LocalOnly = false;
		Port = 0;
		RemoteAddress = string.Empty;
		RemoteLabel = string.Empty;

		_connectTimer = 0f;
		_connectRetry = 0;
		_retryWait = 0f;
	}

	/// <summary>
	/// Runs on the ENet backend. Host-only. The flush is what makes the goodbye reach a peer we
	/// haven't polled since queuing it, so it lands before the peer is dropped.
	/// </summary>
	public void Disconnect(long peerId, string reason)
	{
		if (_peer is null || Status != ConnectionStatus.Hosting || !HasPeer(peerId))
		{
			return;
		}

		// The kick notice is queued before the flush so it goes out ahead of the disconnect.
		GameSession.Current?.NotifyKicked(peerId, reason);
		_peer.Host.Flush();
		_peer.DisconnectPeer((int)peerId);
	}

	/// <summary>Runs on the ENet backend. On a client only the server's peer id is linked.</summary>
	public bool HasPeer(long peerId)
	{
		return LinkTo(peerId) is not null;
	}

	/// <summary>Runs on the ENet backend. Host-only.</summary>
	public string AddressOf(long peerId)
	{
		if (_peer is null || Status != ConnectionStatus.Hosting)
		{
			return string.Empty;
		}

		return LinkTo(peerId)?.GetRemoteAddress() ?? string.Empty;
	}

	/// <summary>Runs on the ENet backend. Whole milliseconds - -1 when nothing is linked to that peer id.</summary>
	public int PingTo(long peerId)
	{
		if (_peer is null || Status == ConnectionStatus.Offline)
		{
			return -1;
		}

		ENetPacketPeer? link = LinkTo(peerId);

		// The round-trip statistic is truncated to whole milliseconds.
		return link is null ? -1 : (int)link.GetStatistic(ENetPacketPeer.PeerStatistic.RoundTripTime);
	}

	private void OnPeerConnected(long id)
	{
		if (Status == ConnectionStatus.Hosting)
		{
			AllowSilence(id);
		}

		PeerJoined?.Invoke(id);
	}

	/// <summary>
	/// Runs on the ENet backend. On the host this is applied as peers connect;
	/// on a client it is applied when dialing and again on transport connection.
	/// </summary>
	private void AllowSilence(long id)
	{
		LinkTo(id)?.SetTimeout(32, SilenceMinMs, SilenceMaxMs);
	}

	/// <summary>The ENet link to a peer id, by which end of it we are - the client holds the only one.</summary>
	private ENetPacketPeer? LinkTo(long peerId)
	{
		if (_peer is null)
		{
			return null;
		}

		// On the host a link exists only for a connected peer other than ourselves; on a client
		// the only link is to the server, peer id 1.
		bool ours = Status == ConnectionStatus.Hosting
			? peerId != Multiplayer.GetUniqueId() && Array.IndexOf(Multiplayer.GetPeers(), (int)peerId) >= 0
			: peerId == 1;

		return ours ? _peer.GetPeer((int)peerId) : null;
	}

	private void OnPeerDisconnected(long id)
	{
		PeerLeft?.Invoke(id);
	}

	private void OnConnectedToServer()
	{
		GD.Print($"[net] ConnectedToServer: transport connected to {RemoteAddress}:{Port}");
		Status = ConnectionStatus.Connected;
		AllowSilence(1);
		ConnectedToHost?.Invoke();
	}

	private void OnConnectionFailed()
	{
		// A failure reported after Stop or after connecting must not start a retry.
		if (Status == ConnectionStatus.Connecting)
		{
			AttemptFailed($"Could not reach {RemoteLabel}.");
		}
	}

	private void OnServerDisconnected()
	{
		// Stop comes first, so listeners already see Offline when the event fires.
		Stop();
		DisconnectedFromHost?.Invoke("The host closed the connection.");
	}
}
