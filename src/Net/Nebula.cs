using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Godot;

namespace Zalteno.Core.Net;

/// <summary>One row from the account service's server listing.</summary>
public sealed record ListedServer(string Id, string Name, string InviteCode, string Country, int CurrentPlayers, int MaxPlayers, int ProtocolVersion, bool Passworded, bool Maintenance = false, string Features = "", string Address = "", bool Official = false, string Key = "")
{
    /// <summary>True when the wire protocol matches this build.</summary>
    public bool Compatible => ProtocolVersion == NetProtocol.Version;
}

/// <summary>A server resolved from a share invite.</summary>
public readonly record struct ServerAddress(string Host, int Port, string Name);

/// <summary>A redeemed character ticket.</summary>
public sealed record RedeemedTicket(string AccountId, string AccountName, string CharacterId, string CharacterName, int Body, string LookWire = "", string StateJson = "", int StateVersion = 0);

/// <summary>A character owned by an account-service user.</summary>
public sealed record AccountCharacter(string Id, string Name, int Body = 0, string LookWire = "", long CreatedUnix = 0);
