namespace Zalteno.Core.Net;

/// <summary>
/// One server heard from on the local network. Unlike <see cref="ServerAddress"/>, it carries the
/// state a browse surfaces (player count, the invite code, the protocol version) and when it was last heard.
/// </summary>
public sealed record LanServer(
	string Host,
	int Port,
	string Name,
	string InviteCode,
	int CurrentPlayers,
	int MaxPlayers,
	int ProtocolVersion,
	bool Passworded,
	double LastHeard
) {
	/// <summary>
	/// Only protocol version 1 is compatible; ListedServer tests the same literal, so keep both
	/// equal.
	/// </summary>
	public bool Compatible => ProtocolVersion == 1;
}
