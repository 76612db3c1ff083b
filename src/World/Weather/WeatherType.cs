/*
 * Names eleven weather types, numbered 0–10, with Clear as the default value.
 */
namespace Zalteno.Core.World.Weather;

public enum WeatherType
{
    Clear        = 0,
    PartlyCloudy = 1,
    Cloudy       = 2,
    Overcast     = 3,
    Fog          = 4,
    Rain         = 5,
    HeavyRain    = 6,
    Storm        = 7,
    Snow         = 8,
    Blizzard     = 9,
    Windy        = 10,
}
