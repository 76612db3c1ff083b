namespace Zalteno.Core.Actor.Mind;

/// <summary>What kind of body a hunter weighs as prey.</summary>
public enum PreyKind
{
    Player,
    Bot,
    Animal,
}
