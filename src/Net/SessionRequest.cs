using Zalteno.Core.App;

namespace Zalteno.Core.Net;

/// <summary>
/// How to start or join a session, as chosen on the title menu and carried into the
/// world, plus the local character that plays it.
/// </summary>
public sealed class SessionRequest
{
    /// <summary>Whether this request hosts a session or joins one.</summary>
    public required SessionRole Role { get; init; }
    /// <summary>
    /// Seed, Difficulty and Cycle default to 0 or the enum's default when not set.
    /// </summary>
    public int Seed { get; init; }
    public Difficulty Difficulty { get; init; }
    public int Cycle { get; init; }
    /// <summary>The authored world to host.</summary>
    public string WorldId { get; init; } = "world";
    // Join endpoint (client role).
    public string Address { get; init; } = string.Empty;
    /// <summary>
    /// Port, Password, LocalOnly and LocalCharacter stay settable after construction; the other
    /// members are init-only. ServerDisplay reads Port at each access, so it shows the current
    /// value.
    /// </summary>
    public int Port { get; set; } = NetProtocol.DefaultPort;
    /// <summary>The world preset.</summary>
    public string PresetId { get; init; } = "archipelago";
    /// <summary>The host's name as the joiner knows it before connecting.</summary>
    public string ServerName { get; init; } = string.Empty;
    /// <summary>The session's slot count.</summary>
    public int MaxPlayers { get; init; } = 8;
    /// <summary>The host's chosen session name.</summary>
    public string SessionName { get; init; } = "Zalteno";
    /// <summary>The session's world feature declaration; empty by default.</summary>
    public string Features { get; init; } = string.Empty;
    /// <summary>The join password to send (client role).</summary>
    public string Password { get; set; } = string.Empty;
    public bool LocalOnly { get; set; }
    /// <summary>The host as menus show it: its name, with the address only where addresses are shown (see ServerLabel).</summary>
    public string ServerDisplay => ServerLabel.For(ServerName, Address, Port);
    /// <summary>Whether the hosted session is listed on the public server list.</summary>
    public bool Public { get; init; }
    /// <summary>The local player's character.</summary>
    public CharacterProfile LocalCharacter { get; set; }
}
