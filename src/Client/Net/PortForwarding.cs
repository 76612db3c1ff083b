using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Net;

/// <summary>
/// What the host needs to let friends in: free UDP ports to offer, this machine's LAN address, the
/// firewall commands to allow a port, opening the port on the router over UPnP, and a test of
/// whether the public address answers from outside.
/// </summary>
public static class PortForwarding
{
    /// <summary>The outcome of asking the router: the public address it reports (empty when unknown)
    /// and a line for the player.</summary>
    public readonly record struct OpenResult(bool Opened, string PublicAddress, string Message);

    /// <summary>How many ports, from the default one up, are looked at for free ones.</summary>
    private const int CandidateSpan = 10;

    /// <summary>Ports from the game's default one upwards that nothing on this machine holds now.</summary>
    public static IEnumerable<int> FreeCandidates() =>
        Enumerable.Range(NetProtocol.DefaultPort, CandidateSpan).Where(PortCheck.IsFreeLocally);

    /// <summary>This machine's IPv4 address on its local network, or empty when it has none.</summary>
    public static string LocalAddress()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                var address = unicast.Address;
                if (address.AddressFamily == AddressFamily.InterNetwork && IsPrivate(address))
                    return address.ToString();
            }
        }
        return string.Empty;
    }

    /// <summary>The 10/8, 172.16/12 and 192.168/16 ranges a router hands out at home.</summary>
    private static bool IsPrivate(IPAddress address)
    {
        byte[] b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    public static string WindowsFirewallCommand(int port) =>
        $"netsh advfirewall firewall add rule name=\"Game server UDP {port}\" dir=in action=allow protocol=UDP localport={port}";

    public static string LinuxFirewallCommand(int port) => $"sudo ufw allow {port}/udp";

    public static string NftablesCommand(int port) => $"sudo nft add rule inet filter input udp dport {port} accept";

    /// <summary>Asks the router, over UPnP, to forward the UDP port to this machine, off the main thread.</summary>
    public static Task<OpenResult> TryOpenAsync(int port) => Task.Run(() =>
    {
        var upnp = new Upnp();
        int found = upnp.Discover();
        if (found != (int)Upnp.UpnpResult.Success || upnp.GetGateway() is not { } gateway || !gateway.IsValidGateway())
            return new OpenResult(false, string.Empty,
                "No router answered over UPnP. Forward the port by hand (steps below).");
        string external = upnp.QueryExternalAddress();
        int mapped = upnp.AddPortMapping(port, port, "Game server", "UDP");
        return mapped == (int)Upnp.UpnpResult.Success
            ? new OpenResult(true, external, $"The router now forwards UDP {port} to this machine.")
            : new OpenResult(false, external, $"The router refused to forward UDP {port} ({(Upnp.UpnpResult)mapped}). Forward it by hand (steps below).");
    });

    /// <summary>Whether the public address answers on the port from outside, as a line for the player.</summary>
    public static async Task<string> TestFromInternetAsync(int port, string publicAddress)
    {
        if (string.IsNullOrEmpty(publicAddress))
            return "No public address known yet — press \"Open port now\" first.";
        return await PortProbe.CheckAsync(publicAddress, port)
            ? $"{publicAddress}:{port} answers from outside. Friends can join."
            : $"Nothing answered on {publicAddress}:{port}. Check the router forward and the firewall.";
    }
}
