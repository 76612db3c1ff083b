/*
 * Constants for networked play: protocol version, ports, player and bot limits, connect retry
 * timing, send rate, text length caps and the LAN beacon port range.
 */
using Zalteno.Core.App;

namespace Zalteno.Core.Net;

public static class NetProtocol
{
	public const int Version = 16;
	public const int DefaultPort = 27015;
	public const int DefaultMaxPlayers = 8;
	/// <summary>
	/// Tied to the default, so the default of 8 players is also the ceiling.
	/// </summary>
	public const int HardPlayerCap = DefaultMaxPlayers;
	public const int DefaultMaxBots = 8;
	public const int HardBotCap = 32;
	public const int ServerPeerId = 1;
	public const float ConnectTimeout = 10f;
	public const int ConnectRetries = 3;
	public const float ConnectRetryDelay = 2f;
	public const float StateSendRate = 20f;
	public const float InterpolationDelay = 0.12f;
	public const string SessionNodeName = "Session";
	public const int MaxNameLength = 24;
	public const int MaxChatLength = 240;
	public const int MaxCommandLength = 240;
	public const int LanBeaconPortStart = 27110;
	/// <summary>
	/// With the start port this gives ports 27110 through 27117.
	/// </summary>
	public const int LanBeaconPortCount = 8;
	/// <summary>
	/// A property, not a const, so it reads Endpoints.MasterServer on each access.
	/// </summary>
	public static string MasterServerUrl => Endpoints.MasterServer;
}
