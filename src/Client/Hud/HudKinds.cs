/*
 * Declares HUD value sets for callout severity, exit verdicts, link modes and presence. A field
 * that is never assigned holds Warning, Safe, Field or Full.
 */
namespace Zalteno.Core.Client.Hud;

public enum CalloutLevel
{
    Warning  = 0,
    Critical = 1,
}

public enum ExitVerdict
{
    Safe    = 0,
    Caution = 1,
    Danger  = 2,
}

public enum LinkMode
{
    Field   = 0,
    Combat  = 1,
    Shelter = 2,
    Drive   = 3,
    Helm    = 4,
    Flight  = 5,
    Transit = 6,
    Rider   = 7,
    Gunner  = 8,
}

public enum Presence
{
    Full    = 0,
    Ambient = 1,
    Hidden  = 2,
}
