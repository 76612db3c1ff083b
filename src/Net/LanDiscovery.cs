using System.Text;
using Godot;

namespace Zalteno.Core.Net;

/// <summary>
/// One server as last heard on the network.
/// </summary>
public sealed record LanServer(string Host, int Port, string Name, string InviteCode,
    int CurrentPlayers, int MaxPlayers, int ProtocolVersion, bool Passworded, double LastHeard,
    bool Maintenance = false, string ListingId = "")
{
    /// <summary>Whether this server speaks the joining player's protocol and may be joined.</summary>
    public bool Compatible => ProtocolVersion == NetProtocol.Version;
}

/// <summary>
/// The LAN handshake. A server announces itself with one small UTF-8 packet of pipe-separated
/// fields; joiners listen on a port of their own (27110, falling back to 27111..27117 — two copies
/// on one PC each need a distinct one). "ZALTENO_LAN3" at the start of every packet lets us drop
/// unrelated traffic cheaply.
/// </summary>
public static class LanBeacon
{
    private const string Magic = "ZALTENO_LAN3";

    public static byte[] Encode(int port, int currentPlayers, int maxPlayers, bool passworded,
        string inviteCode, string name, bool maintenance = false, string listingId = "")
    {
        // The kind: 2 while in maintenance, 1 when a password is needed, 0 when open.
        int kind = maintenance ? 2 : passworded ? 1 : 0;
        string identity = Clean(listingId);
        return Encoding.UTF8.GetBytes(
            $"{Magic}|{NetProtocol.Version}|{port}|{currentPlayers}|{maxPlayers}|{kind}|{inviteCode}|{identity}|{name}");
    }

    /// <summary>
    /// Drops a listing id that is longer than 64 characters or would break the packet's fields.
    /// </summary>
    private static string Clean(string listingId)
        => listingId.Length is > 0 and <= 64 && listingId.IndexOf('|') < 0 ? listingId : string.Empty;

    public static bool TryDecode(byte[] packet, string sender, double now, out LanServer server)
    {
        server = null;
        if (packet.Length > 512)
        {
            return false;
        }
        // The split is capped at 9 so the name, the last field, may itself contain pipes. The
        // listing id sits before it and must not, which is why Clean drops any that do.
        string[] parts = Encoding.UTF8.GetString(packet).Split('|', 9);
        if (parts.Length != 9 || parts[0] != Magic
            || !int.TryParse(parts[1], out int protocol) || !int.TryParse(parts[2], out int port)
            || port is <= 0 or > 65535
            || !int.TryParse(parts[3], out int current) || !int.TryParse(parts[4], out int max))
        {
            return false;
        }
        // Names longer than 72 characters are cut to 72.
        string name = parts[8].Length > 72 ? parts[8][..72] : parts[8];
        // Host comes from the packet's sender, not the payload. A kind other than "1" or "2" reads
        // as open.
        server = new LanServer(sender, port, name, parts[6], current, max, protocol,
            parts[5] == "1", now, parts[5] == "2",
            Clean(parts[7]));
        return true;
    }
}
