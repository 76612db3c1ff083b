using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client.Vitals;

/// <summary>The felt-temperature readout:  the number in the player's chosen unit and
/// the comfort colours it is tinted with.</summary>
public static class ComfortReadout
{
    const float FullTintC = 10f;

    public static readonly Color Comfortable = new(0.24f, 0.82f, 0.68f);
    public static readonly Color Cold = new(0.36f, 0.62f, 1f);
    public static readonly Color Hot = new(1f, 0.52f, 0.2f);

    public static string Text(float feltC, bool? fahrenheit = null)
    {
        // Only the degree sign is appended, with no C or F, so the unit letter never appears.
        return $"{GameSettings.Degrees(feltC, fahrenheit)}°";
    }
}
