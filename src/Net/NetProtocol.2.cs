namespace Zalteno.Core.Net;

/// <summary>
/// Which side a <see cref="SessionManager"/> instance runs on. A listen host
/// (<see cref="Host"/>) is a server *and* a client in one process: it serves
/// on its own port while its own local Client connects to it — the same path
/// a remote player takes.
/// </summary>
public enum SessionRole
{
    Host,
    Join,
}

/// <summary>
/// The wire contract between the dedicated server and its clients. Bump
/// <see cref="Version"/> whenever a packet's shape changes — clients on a
/// different version are refused at the door rather than tripping over
/// malformed packets.
/// </summary>
public static class NetProtocol
{
    public const int Version = 1;

    /// <summary>
    /// 27015 lies below the LAN beacon range of 27110 to 27117, so the default serving port and the
    /// discovery ports don't overlap.
    /// </summary>
    public const int DefaultPort = 27015;
    /// <summary>
    /// The default of 8 is an eighth of the 64 the hard cap allows.
    /// </summary>
    public const int DefaultMaxPlayers = 8;
    /// <summary>
    /// This is the ceiling for any player count, eight times the default.
    /// </summary>
    public const int HardPlayerCap = 64;

    /// <summary>The peer id of the server; packets from the server are stamped
    /// with it.</summary>
    public const int ServerPeerId = 1;

    /// <summary>Seconds a fresh connection has to land and pass the handshake
    /// before the client gives up and says so.</summary>
    public const float ConnectTimeout = 10f;

    /// <summary>Player-state send rate, server to client.</summary>
    public const float StateSendRate = 20f;

    /// <summary>Seconds of snapshots to buffer before rendering them.
    /// 120 ms of buffer rides out an ordinary network hiccup.</summary>
    public const float InterpolationDelay = 0.12f;

    /// <summary>
    /// The name of the node the session runs on.
    /// </summary>
    public const string SessionNodeName = "Session";

    public const int MaxNameLength = 24;
    /// <summary>
    /// Chat allows ten times the name length: 240 against 24.
    /// </summary>
    public const int MaxChatLength = 240;

    /// <summary>The master server's API root — listings and presence
    /// (see ServerBrowser). The master server holds no passwords and no
    /// secrets.</summary>
    public const string MasterServerUrl = "https://master.example/v1";

    /// <summary>Loopback ports reserved for same-machine LAN discovery probes.</summary>
    public const int LanBeaconPortStart = 27110;

    /// <summary>Ports to scan for LAN discovery: 27110-27117.</summary>
    public const int LanBeaconPortCount = 8;
}
