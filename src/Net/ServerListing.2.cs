namespace Zalteno.Core.Net;

/// <summary>
/// Lists a server on the public master server (VP-1) and keeps it
/// listed: heartbeat every <see cref="HeartbeatInterval"/>, and DELETE on
/// shutdown. Also broadcasts the LAN beacon every two seconds so clients find it
/// even when the directory is unreachable.
///
/// Public listing is OPT-IN (<see cref="Public"/>, set from the "List Publicly"
/// create option): a private server is invitation-only and never heartbeats.
/// </summary>
public sealed partial class ServerListing : Godot.Node
{
    /// <summary>Heartbeat cadence, comfortably inside VP-1's 90 s auto-expiry.</summary>
    private const double HeartbeatInterval = 30.0;

    /// <summary>LAN discovery beacon cadence.</summary>
    private const double BeaconInterval = 2.0;

    required public GameSession Session { get; init; }
    required public bool Public { get; init; }

    /// <summary>The xxx-xxx-xxxx code joiners enter (true for private and public).</summary>
    required public string InviteCode { get; init; }

    private Godot.PacketPeerUdp? _udp;
    private int _port;
    private double _beatTimer;
    private double _beaconTimer;
    private bool _beatInFlight;
    private bool _registered;
    private string _lastError = string.Empty;

    public override void _Ready()
    {
        // Runs even while the tree is paused, so heartbeats and beacons keep going during a paused
        // game.
        ProcessMode = Godot.Node.ProcessModeEnum.Always;
        _port = NetworkService.Instance.Port;

        _udp = new Godot.PacketPeerUdp();
        _udp.SetBroadcastEnabled(true);

        if (Public)
        {
            // Only a public server heartbeats; a private one still sends the LAN beacon below.
            Godot.GD.Print($"[listing] advertising '{Session.SessionName}' on https://vp.listing.example/v1, invite code {InviteCode}");
            Heartbeat();
        }
    }

    public override void _Process(double delta)
    {
        // The timer starts at zero, so the first beacon goes out on the first frame.
        _beaconTimer -= delta;
        if (_beaconTimer <= 0.0)
        {
            _beaconTimer = BeaconInterval;
            SendBeacon();
        }

        if (!Public)
            return;

        _beatTimer -= delta;
        if (_beatTimer <= 0.0)
            Heartbeat();
    }

    public override void _ExitTree()
    {
        _udp?.Close();
        _udp = null;

        if (_registered)
        {
            MasterServer.Unregister(_port);
            Godot.GD.Print("[listing] removed from the public server list");
        }
    }

    private int PlayerCount => Session.Host?.Players.Count ?? 0;

    /// <summary>
    /// The timer is reset before the in-flight check, so a slow request is not retried every frame
    /// but on the next 30 s tick.
    /// </summary>
    private async void Heartbeat()
    {
        _beatTimer = HeartbeatInterval;

        if (_beatInFlight)
            return;

        _beatInFlight = true;
        // The port is captured before the await so the cleanup unregister uses the same port the
        // request listed.
        int port = _port;

        string error = await MasterServer.HeartbeatAsync(
            Session.SessionName, port, InviteCode, PlayerCount,
            Session.MaxPlayers, Session.PasswordRequired);

        // Owner tore the server down while the request was in flight:
        // _ExitTree already fired its DELETE, so a late registration would
        // leak a ghost entry until the server-side 90 s expiry.
        if (!Godot.GodotObject.IsInstanceValid(this) || !IsInsideTree())
        {
            // Only a successful heartbeat created an entry to remove; a failed one left nothing
            // behind.
            if (error.Length == 0)
                MasterServer.Unregister(port);

            return;
        }

        // Cleared only on the live path; after teardown no further heartbeat can run anyway.
        _beatInFlight = false;

        // Logs the first success once, and each distinct error once, so a repeating failure does
        // not flood the log.
        if (error.Length == 0 && !_registered)
            Godot.GD.Print($"[listing] listed publicly (port {port}, code {InviteCode})");
        else if (error.Length > 0 && error != _lastError)
            Godot.GD.PushWarning($"[listing] heartbeat failed, retrying in {HeartbeatInterval:0} s: {error}");

        // Once registered it stays registered, so a later failed beat still unregisters on exit.
        _registered |= error.Length == 0;
        _lastError = error;
    }

    private void SendBeacon()
    {
        if (_udp == null)
            return;

        byte[] packet = LanBeacon.Encode(_port, PlayerCount, Session.MaxPlayers,
            Session.PasswordRequired, InviteCode, Session.SessionName);

        // Sends to eight consecutive ports, 27110 to 27117, so clients listening on any port in
        // that range receive it.
        for (int port = 27110; port < 27118; port++)
        {
            _udp.SetDestAddress("255.255.255.255", port);
            _udp.PutPacket(packet);
        }
    }
}
