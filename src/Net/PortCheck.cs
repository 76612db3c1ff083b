using System.Net;
using System.Net.Sockets;

namespace Zalteno.Core.Net;

/// <summary>
/// Host port auto-selection: if the configured port is busy, the host tries the next
/// few rather than failing to start. Only used on the host.
/// </summary>
public static class PortCheck
{
    /// <summary>Ports above the configured one that are tried before giving up.</summary>
    public const int FallbackTries = 5;

    /// <summary>
    /// The port a host can bind, starting at port: port itself or one of the next
    /// FallbackTries above it; -1 when none of those is free. isFree is the probe
    /// (IsFreeLocally on device).
    /// </summary>
    public static int PickHostPort(int port, System.Func<int, bool> isFree)
    {
        // Tries port through port + FallbackTries inclusive; 27015 tries 27015–27020. Ports
        // outside 1–65535 are skipped without probing, so 65533 probes only 65533–65535.
        for (int p = port; p <= port + FallbackTries; p++)
            if (p > 0 && p <= 65535 && isFree(p)) return p;
        return -1;
    }

    /// <summary>
    /// True when <paramref name="port"/> can be bound right now. A probe that binds
    /// and releases: anything can still take the port between the probe and the
    /// host's own bind.
    /// </summary>
    public static bool IsFreeLocally(int port)
    {
        try
        {
            // Dual-mode: a v4-only probe would call a port free that an existing
            // dual-stack listener already holds.
            var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram,
                ProtocolType.Udp) { DualMode = true };
            // The probe socket is disposed at once, releasing the port for the real bind.
            using (socket)
                socket.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
            return true;
        }
        catch (SocketException) when (!Socket.OSSupportsIPv6)
        {
            return IsFreeIPv4(port);
        }
        catch (SocketException)
        {
            // Any other socket error counts as busy.
            return false;   // in use
        }
    }

    /// <summary>
    /// IPv4-only fallback for a machine with the IPv6 stack off.
    /// </summary>
    private static bool IsFreeIPv4(int port)
    {
        try
        {
            using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
