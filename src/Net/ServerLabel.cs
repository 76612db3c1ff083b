using Godot;

namespace Zalteno.Core.Net;

/// <summary>
/// The label a server shows to players: its name, with its address only in debug
/// builds; everyone else identifies hosts by name. One formatter, so every screen
/// shows the same label.
/// </summary>
public static class ServerLabel
{
    /// <summary>
    /// Whether to show server IP addresses anywhere. DEBUG builds only: otherwise
    /// servers are identified by NAME, never by address.
    /// </summary>
    public static bool ShowAddresses => OS.IsDebugBuild();

    /// <summary>
    /// The user-facing label: "&lt;name&gt; (&lt;address&gt;:&lt;port&gt;)" when addresses are
    /// shown, else just the name; the bare endpoint when there's no name, and
    /// `fallback` when there's neither.
    /// </summary>
    public static string For(string name, string address, int port, string fallback = "the host")
        => Compose(name, address, port, ShowAddresses, fallback);

    /// <summary>The formatter, with the address decision made explicit (tests, mostly).</summary>
    public static string Compose(string name, string address, int port, bool showAddress,
        string fallback = "the host")
    {
        // With an empty address there is no endpoint and the port is ignored.
        string endpoint = address.Length > 0 ? $"{address}:{port}" : string.Empty;
        // A whitespace-only name counts as no name.
        bool named = !string.IsNullOrWhiteSpace(name);
        // Hidden addresses or no endpoint: the name, else fallback, e.g. ("", "a", 1, false) gives
        // "the host".
        if (!showAddress || endpoint.Length == 0)
            return named ? name : fallback;
        // ("Base", "a", 27015, true) gives "Base (a:27015)"; ("", "a", 27015, true) gives
        // "a:27015".
        return named ? $"{name} ({endpoint})" : endpoint;
    }
}
