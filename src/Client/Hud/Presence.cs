namespace Zalteno.Core.Client.Hud;

/// <summary>
/// Three presence levels, Full, Ambient, Hidden; Full is the default.
/// </summary>
public enum Presence
{
    Full,
    Ambient,
    Hidden
}
