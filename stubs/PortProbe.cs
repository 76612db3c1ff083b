// Stand-in for the outside port-test service. The real check asks a server on the internet to reach
// this host's public address and port; no such service can be had here. This stand-in does the
// nearest check this machine can make itself: it sends a UDP datagram to the public address and
// port and reports whether any reply arrives before the timeout. It can only pass where the router
// loops the public address back (hairpin NAT) and something on the port replies.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Zalteno.Core.Client.Net;

public static class PortProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>True when a datagram sent to the address and port is answered within the timeout.</summary>
    public static async Task<bool> CheckAsync(string address, int port)
    {
        if (!IPAddress.TryParse(address, out var ip))
            return false;
        using var client = new UdpClient(ip.AddressFamily);
        try
        {
            client.Connect(ip, port);
            await client.SendAsync(new byte[] { 0 }, 1);
            var receive = client.ReceiveAsync();
            return await Task.WhenAny(receive, Task.Delay(Timeout)) == receive && receive.IsCompletedSuccessfully;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
