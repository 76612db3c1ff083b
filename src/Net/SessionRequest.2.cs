using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.Net;

/// <summary>
/// Everything needed to stand up a session, independent of UI and, as of
/// Requirements §4.3 category 5, independent of the host's settings too:
/// <see cref="Seed"/> pins the procedural world.
/// 0 (the default) rolls a fresh seed.
/// </summary>
public sealed class SessionRequest
{
    /// <summary>
    /// Decides which of the server-only or client-only fields below are read.
    /// </summary>
    required public SessionRole Role { get; init; }

    /// <summary><see cref="WorldCatalog"/> id (Requirements §4.3 category 2).</summary>
    public string WorldId { get; init; } = WorldCatalog.DefaultWorld;
    /// <summary>
    /// Matches WorldCatalog.DefaultWorld, the default WorldId.
    /// </summary>
    public string PresetId { get; init; } = "archipelago";

    /// <summary>World generation seed; 0 = random, like Sandbox's Seed=0 (§4.3).</summary>
    public int Seed { get; init; }

    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public Difficulty Difficulty { get; init; }

    /// <summary>The host's appearance, wearable inventory, and personal decals.</summary>
    public CharacterProfile LocalCharacter { get; init; }

    /// <summary>
    /// Server only: whether the session is listed on the public master server.
    /// </summary>
    public bool Public { get; init; }

    /// <summary>
    /// Server: the port to listen on.
    /// Client: the port to dial.
    /// </summary>
    public int Port { get; init; } = 27015;

    /// <summary>Client only: an IPv4 address or an invite code (xxx-xxx-xxxx).</summary>
    public string Address { get; init; } = string.Empty;

    // Server-only listing settings:
    public int MaxPlayers { get; init; } = 8;
    public string SessionName { get; init; } = "Zalteno";
    /// <summary>
    /// Empty by default; a request sets a non-empty value to require a password.
    /// </summary>
    public string Password { get; init; } = string.Empty;
}
