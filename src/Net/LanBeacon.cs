using System;
using System.Text;
using Godot;

namespace Zalteno.Core.Net;

/// <summary>
/// LAN discovery beacon. A listen server periodically broadcasts a small UDP packet to
/// port 27110; the Join LAN menu listens for those packets on the same port. The packet only
/// carries the game port, player counts, password flag, invite code and name.
///
/// The wire format is plain ASCII, built by <see cref="Encode"/> and read by
/// <see cref="TryDecode"/>. Heard packets expire when they
/// stop arriving, which is how a closed game drops off the browser on its own.
/// </summary>
public static class LanBeacon
{
    private const string Magic = "ZALTENO_LAN2";

    public static byte[] Encode(int port, int currentPlayers, int maxPlayers, bool passworded, string inviteCode, string name)
    {
        // Fields: magic, version 1, port, current, max, password flag, invite code, name. Name
        // goes last so a '|' inside it survives TryDecode's eight-way split.
        string line = string.Join('|', Magic, 1, port, currentPlayers, maxPlayers,
            passworded ? '1' : '0', inviteCode, name);
        return Encoding.UTF8.GetBytes(line);
    }

    /// <summary>Unknown magic, malformed ports or oversized packets are silently ignored — the LAN
    /// is not a trust boundary, and a stray UDP packet from printers or chat apps must not crash us.</summary>
    public static bool TryDecode(byte[] packet, string sender, double now, out LanServer server)
    {
        server = null;
        // Checked before decoding so an oversized datagram is never turned into a string.
        if (packet.Length > 512)
        {
            return false;
        }

        // Eight pieces: because the name is last and holds the only free-form field, anything a
        // user can type does not get to smuggle a separator past the shape. Reads are capped so a
        // stranger's beacon cannot make us keep an oversized string.
        string[] parts = Encoding.UTF8.GetString(packet).Split('|', 8);
        // The flag is any text, and it counts as passworded only when it is exactly "1". Player
        // counts are not range-checked here.
        if (parts.Length != 8 || parts[0] != Magic
            || !int.TryParse(parts[1], out int version)
            || !int.TryParse(parts[2], out int port) || port <= 0 || port > 65535
            || !int.TryParse(parts[3], out int current)
            || !int.TryParse(parts[4], out int max))
        {
            return false;
        }
        // Longer names are cut to their first 72 characters rather than rejected.
        string name = parts[7].Length > 72 ? parts[7][..72] : parts[7];
        server = new LanServer(sender, port, name, parts[6], current, max, version, parts[5] == "1", now);
        return true;
    }
}

/// <summary>
/// Listener side of the beacon: a bound UDP socket and a table of heard servers, aged out so a
/// closed game leaves the browser on its own. <see cref="Poll"/> is deliberately synchronous and
/// socket-only — the menu calls it from Godot's frame loop, so there is no thread to race with.
/// </summary>
public sealed class LanListener : IDisposable
{
    /// <summary>
    /// Seconds without a beacon before a host is dropped from the list.
    /// </summary>
    private const double Timeout = 7.0;

    private readonly PacketPeerUdp _udp = new();
    private readonly System.Collections.Generic.Dictionary<string, LanServer> _heard = new();

    public LanListener()
    {
        // One fixed port with bounded fallbacks. An ephemeral port would work for finding the
        // host, but it is not the discovery port hosts broadcast to.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // Tries 27110 through 27117 and keeps the first that binds. If none binds, Port stays
            // 0.
            if (_udp.Bind(27110 + attempt, "*") == Error.Ok)
            {
                Port = 27110 + attempt;
                break;
            }
        }

        if (Port == 0)
        {
            GD.PushWarning($"[lan] every beacon port from {27110} is taken; LAN hosts will not be listed");
        }
    }

    /// <summary>Port actually bound, or 0 when all of the bounded fallbacks were taken.</summary>
    public int Port { get; }

    public System.Collections.Generic.IReadOnlyCollection<LanServer> Servers => _heard.Values;

    /// <summary>Drains the socket and ages out silent servers. Returns true when the list changed.</summary>
    public bool Poll()
    {
        // An unbound listener never reports changes, so the menu just shows an empty list.
        if (Port == 0)
        {
            return false;
        }
        bool changed = false;
        // Engine uptime in seconds, the same clock that LastHeard and Timeout use.
        double now = Time.GetTicksMsec() / 1000.0;
        while (_udp.GetAvailablePacketCount() > 0)
        {
            if (!LanBeacon.TryDecode(_udp.GetPacket(), _udp.GetPacketIP(), now, out LanServer server))
            {
                continue;
            }
            string key = $"{server.Host}:{server.Port}";
            // Known hosts still refresh when the table is full; only new entries are refused.
            if (!_heard.ContainsKey(key) && _heard.Count >= 64)
            {
                continue; // a flood of fresh beacons cannot grow the table without bound
            }
            // Copying the old entry with the new timestamp makes record equality ignore LastHeard.
            // A plain re-announcement then leaves changed false, while any field change sets it.
            changed |= !_heard.TryGetValue(key, out LanServer previous) || previous with { LastHeard = now } != server;
            _heard[key] = server;
        }

        // Keys are collected first because removing from the dictionary while enumerating it
        // throws.
        System.Collections.Generic.List<string> stale = null;
        foreach ((string key, LanServer server) in _heard)
        {
            if (now - server.LastHeard > Timeout)
            {
                (stale ??= new System.Collections.Generic.List<string>()).Add(key);
            }
        }
        if (stale != null)
        {
            stale.ForEach(key => _heard.Remove(key));
            changed = true;
        }

        return changed;
    }

    public void Dispose()
    {
        _udp.Close();
    }
}
