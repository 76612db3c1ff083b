namespace Zalteno.Core.World.Weather;

/// <summary>The weather states, in roughly clearing-to-stormy order. Existing states
/// never change their number; new ones append.</summary>
public enum WeatherType
{
    /// <summary>
    /// Clear is 0 and Blizzard, at 9, is last. Snow and Blizzard follow Storm.
    /// </summary>
    Clear,
    PartlyCloudy,
    Cloudy,
    Overcast,
    Fog,
    Rain,
    HeavyRain,
    Storm,
    Snow,
    Blizzard,
}
