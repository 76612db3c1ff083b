/*
 * Ten named seasonal events plus None, the zero default value.
 */
namespace Zalteno.Core.Client;

public enum SeasonalEventType
{
    None,
    Christmas,
    Easter,
    Halloween,
    Midsummer,
    NewYear,
    Lucia,
    Valborg,
    Perseids,
    Harvest,
    PolarNight
}
