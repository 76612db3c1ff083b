/*
 * Declares seasons and times of day. Season starts with Spring at 0, unlike SeasonType, which
 * starts with Winter.
 */
namespace Zalteno.Core.World.Sky;

public enum Season
{
    Spring = 0,
    Summer = 1,
    Autumn = 2,
    Winter = 3,
}

public enum TimePhase
{
    Midnight  = 0,
    Dawn      = 1,
    Morning   = 2,
    Afternoon = 3,
    Dusk      = 4,
    Night     = 5,
}
