using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Net;

/// <summary>
/// Listens for LAN beacons: binds the first free port from 27110 to 27117, keeps a directory of
/// the servers we heard, and drops the ones that go silent for 7 s. <see cref="Poll"/> reports
/// whether the set of <see cref="Servers"/> changed.
/// </summary>
public sealed class LanListener : System.IDisposable
{
    private const double Timeout = 7.0;

    private readonly PacketPeerUdp _udp = new();
    private readonly Dictionary<string, LanServer> _heard = new();

    public LanListener()
    {
        for (int candidate = 0; candidate < NetProtocol.LanBeaconPortCount; candidate++)
        {
            if (_udp.Bind(NetProtocol.LanBeaconPortStart + candidate) == Error.Ok)
            {
                Port = NetProtocol.LanBeaconPortStart + candidate;
                return;
            }
        }
        // Every port is taken (a pile of servers on one PC): LAN discovery stays off rather than
        // fighting a stranger over a slot.
        GD.PrintErr($"[lan] every beacon port from {NetProtocol.LanBeaconPortStart} is taken; LAN hosts will not be listed");
    }

    /// <summary>The port our beacons arrive on, or 0 when every candidate was taken.</summary>
    public int Port { get; }

    /// <summary>
    /// A live view of the directory that changes with every Poll.
    /// </summary>
    public IReadOnlyCollection<LanServer> Servers => _heard.Values;

    /// <summary>Drains pending beacons; returns true when the server set changed.</summary>
    public bool Poll()
    {
        // Nowhere to hear: every port was taken, and LAN servers stay off rather than crashing.
        if (Port == 0)
        {
            return false;
        }

        bool changed = false;
        double now = Time.GetTicksMsec() / 1000.0;
        while (_udp.GetAvailablePacketCount() > 0)
        {
            if (!LanBeacon.TryDecode(_udp.GetPacket(), _udp.GetPacketIP(), now, out LanServer server))
            {
                continue;
            }
            // Keyed by sender address plus announced port, so two servers on one host stay
            // separate entries.
            string key = $"{server.Host}:{server.Port}";
            // Cap what a spoofed sender can make us remember; a server already known is always
            // heard again.
            if (!_heard.ContainsKey(key) && _heard.Count >= 64)
            {
                continue;
            }
            // The incoming server carries LastHeard = now. Comparing it with the old entry stamped
            // to now means a plain re-announcement is not a change; only a differing field is.
            changed |= !_heard.TryGetValue(key, out LanServer seen) || seen with { LastHeard = now } != server;
            _heard[key] = server;
        }
        List<string> stale = null;
        foreach ((string key, LanServer server) in _heard)
        {
            if (now - server.LastHeard > Timeout)
            {
                (stale ??= new()).Add(key);
            }
        }
        if (stale != null)
        {
            // Removal waits until the enumeration ends, because removing from a Dictionary inside
            // its foreach throws.
            stale.ForEach(key => _heard.Remove(key));
            changed = true;
        }
        return changed;
    }

    public void Dispose() => _udp.Close();
}
