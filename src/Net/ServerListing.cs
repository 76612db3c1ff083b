using Godot;
using Zalteno.Core;
using Zalteno.Core.Net;
using Zalteno.Core.Stats.Skills;

namespace Zalteno.Core.Net;

/// <summary>
/// Public-server plumbing owned by the host. A session that is public heartbeats the
/// master server with its name, port, invite code, player count, slot count, password
/// and maintenance flags and its feature declaration. The first beat goes out at host
/// start, so the listing appears right away. With an official server configured, the
/// beats carry the hosting account's access token.
/// While the server is going down, each beat carries the seconds left in the restart
/// window; leaving then keeps the entry listed as in maintenance, otherwise leaving
/// unregisters it. After every good beat the host reports its humans' stats rows.
/// Also answers a UDP beacon for LAN discovery while serving.
/// </summary>
public sealed partial class ServerListing : Node
{
    /// <summary>
    /// The public list is refreshed every 30 s, and the LAN beacon goes out every 2 s.
    /// </summary>
    private const double HeartbeatInterval = 30.0;
    private const double BeaconInterval = 2.0;

    public required GameSession Session { get; init; }
    public required bool Public { get; init; }
    /// <summary>The host-generated invite code this server serves (and beacons for LAN).</summary>
    public required string InviteCode { get; init; }

    private PacketPeerUdp _udp;
    private int _port;
    private double _beatTimer;
    private double _beaconTimer;
    private bool _beatInFlight;
    private bool _registered;
    private string _lastError = string.Empty;
    private int _downFor;
    private string _listingId = string.Empty;

    public override void _Ready()
    {
        // Processes even while the scene tree is paused, so heartbeats and beacons keep going
        // during a pause.
        ProcessMode = ProcessModeEnum.Always;
        // The port is read once here; every beat, beacon and unregister uses this value for the
        // node's lifetime.
        _port = NetworkService.Instance.Port;
        _udp = new PacketPeerUdp();
        _udp.SetBroadcastEnabled(true);
        if (Public)
        {
            GD.Print($"[listing] advertising '{Session.SessionName}' on {NetProtocol.MasterServerUrl}, " +
                     $"invite code {InviteCode}");
            Heartbeat();  // straight away, so the listing exists before the first tick of play
        }
    }

    public override void _Process(double delta)
    {
        // LAN discovery beacon.
        _beaconTimer -= delta;
        if (_beaconTimer <= 0.0)
        {
            _beaconTimer = BeaconInterval;
            SendBeacon();
        }

        // Public listing heartbeat.
        if (!Public) return;
        _beatTimer -= delta;
        if (_beatTimer <= 0.0) Heartbeat();
    }

    public override void _ExitTree()
    {
        _udp?.Close();
        _udp = null;
        if (_registered && _downFor > 0)
        {
            // Going down with a restart window: the entry stays listed as in
            // maintenance, so it isn't unregistered.
            GD.Print($"[listing] left on the public server list as in maintenance for up to " +
                     $"{_downFor} s");
        }
        else if (_registered)
        {
            MasterServer.Unregister(_port);
            GD.Print("[listing] removed from the public server list");
        }
    }

    /// <summary>
    /// The server is shutting down: report the seconds left in the restart window with
    /// each heartbeat, and beat now so the list shows it right away.
    /// </summary>
    public void GoingDown(int seconds)
    {
        // A negative count is clamped to 0, and 0 means not going down, so leaving then
        // unregisters the entry.
        _downFor = System.Math.Max(0, seconds);
        Refresh();
    }

    /// <summary>
    /// Heartbeat now instead of on the next tick, so the list sees a change right away.
    /// No-op when the server isn't public.
    /// </summary>
    public void Refresh()
    {
        // Skips the beat before _Ready and after leaving the tree.
        if (Public && IsInsideTree()) Heartbeat();
    }

    /// <summary>The human players on the host; the count both the listing and the LAN beacon report.</summary>
    private int PlayerCount => Session.Host?.HumanPlayerCount ?? 0;

    private async void Heartbeat()
    {
        // The timer is reset before any await so _Process doesn't start another beat every frame
        // while this one waits.
        _beatTimer = HeartbeatInterval;
        // Only one beat at a time; an overlapping request retries in 1 s instead of the full
        // interval.
        if (_beatInFlight) { _beatTimer = 1.0; return; }
        _beatInFlight = true;

        int port = _port;   // captured: an old session's give-up HTTP times out on the main
                            // thread seconds later; it must never clear a newer listing's entry
        SessionRules rules = SessionRules.FromFeatures(Session.Features);
        // With an official server configured, the beat carries the hosting account's
        // access token; otherwise it goes tokenless.
        string accessToken = string.Empty;
        if (OfficialServer.Configured)
        {
            var auth = await OfficialServer.AccessTokenAsync();
            accessToken = auth.Item1;
        }
        var result = await MasterServer.HeartbeatAsync(
            Session.SessionName, port, InviteCode, PlayerCount, Session.MaxPlayers,
            Session.PasswordRequired, Session.InMaintenance, rules.ToFeatures(Session.Features),
            accessToken, _downFor);
        string error = result.Item1;
        string serverXp = result.Item2;
        string listingId = result.Item3;
        // The skill XP rate follows what the server list reports; a failed beat falls
        // back to 1x.
        float xpRate = error.Length == 0 ? SessionRules.XpRateFrom(serverXp) : 1f;
        // Writes and logs only on a change, so a steady rate logs once.
        if (!Mathf.IsEqualApprox(xpRate, SkillField.ServerRate))
        {
            GD.Print($"[listing] skill XP rate {SkillField.ServerRate:0.##}x -> " +
                     $"{xpRate:0.##}x (as the server list shows it)");
            SkillField.ServerRate = xpRate;
        }
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
        {
            // The session went away while this was in flight; only undo a good beat
            // that isn't going down. A failed beat after the host already left must
            // not delete an entry a new session registered.
            if (error.Length == 0 && _downFor == 0) MasterServer.Unregister(port);
            return;
        }
        // Cleared only while still in the tree; a departed node's flag no longer matters.
        _beatInFlight = false;
        // A failed beat keeps the last good listing id, which the beacon keeps sending.
        if (error.Length == 0) _listingId = listingId;
        if (error.Length == 0 && !_registered)
            GD.Print($"[listing] listed publicly (port {port}, code {InviteCode})");
        else if (error.Length > 0 && error != _lastError)
            GD.PrintErr($"[listing] heartbeat failed, retrying in {HeartbeatInterval:0} s: {error}");
        // Sticky: once a beat succeeds, later failures don't clear it, so leaving still
        // unregisters.
        _registered |= error.Length == 0;
        _lastError = error;

        // After a good beat, report each loaded human's stats row.
        if (error.Length == 0 && Session.Host is { } host)
        {
            var rows = new System.Collections.Generic.List<PlayerStatsReport>();
            foreach (var p in host.Players)
            {
                if (p.IsBot) continue;
                var snap = p.StatsToReport;
                // Rows without a stats snapshot, player id or character id are skipped.
                if (snap == null || string.IsNullOrEmpty(p.PlayerId) || string.IsNullOrEmpty(p.CharacterId)) continue;
                rows.Add(new PlayerStatsReport(p.PlayerId, p.DisplayName, p.CharacterId,
                    p.DisplayName, snap, p.StatsServerCounted));
            }
            if (rows.Count > 0)
                MasterServer.ReportStatsAsync(Session.SessionName, InviteCode, rows);
        }
    }

    private void SendBeacon()
    {
        // After _ExitTree the socket is gone, so no beacon is sent.
        if (_udp == null) return;
        byte[] datagram = LanBeacon.Encode(_port, PlayerCount, Session.MaxPlayers,
            Session.PasswordRequired, InviteCode, Session.SessionName, Session.InMaintenance,
            _listingId);
        // One datagram to each of the eight discovery ports.
        for (int i = 0; i < NetProtocol.LanBeaconPortCount; i++)
        {
            // Ports 27110 through 27117.
            _udp.SetDestAddress("255.255.255.255", NetProtocol.LanBeaconPortStart + i);
            _udp.PutPacket(datagram);
        }
    }
}
