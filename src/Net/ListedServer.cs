namespace Zalteno.Core.Net;

/// <summary>
/// One entry of the public server listing: id, display name, invite code, country and the
/// player and protocol state of the server.
/// </summary>
public sealed record ListedServer(
	string Id,
	string Name,
	string InviteCode,
	string Country,
	int CurrentPlayers,
	int MaxPlayers,
	int ProtocolVersion,
	bool Passworded
) {
	/// <summary>
	/// Same check as LanServer: any version other than 1 is incompatible.
	/// </summary>
	public bool Compatible => ProtocolVersion == 1;
}
