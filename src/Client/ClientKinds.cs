/*
 * Declares menu pages, seasons and seasonal events. SeasonType puts Winter at 0 but Season in the
 * sky code puts Spring there, so casting between them by number shifts the season.
 */
namespace Zalteno.Core.Client;

public enum MenuPage
{
    Inventory = 0,
    Crafting  = 1,
    Repair    = 2,
    Journal   = 3,
}

public enum SeasonType
{
    Winter = 0,
    Spring = 1,
    Summer = 2,
    Autumn = 3,
}

public enum SeasonalEventType
{
    None       = 0,
    Christmas  = 1,
    Easter     = 2,
    Halloween  = 3,
    Midsummer  = 4,
    NewYear    = 5,
    Lucia      = 6,
    Valborg    = 7,
    Perseids   = 8,
    Harvest    = 9,
    PolarNight = 10,
}
