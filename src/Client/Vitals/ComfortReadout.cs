using Godot;
using Zalteno.Core.Actor.Player;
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

    /// <summary>The tint for a felt temperature: <see cref="Comfortable"/> inside the player's comfort
    /// band, shading to <see cref="Cold"/> or <see cref="Hot"/> over <see cref="FullTintC"/> degrees past
    /// its edges.</summary>
    public static Color Colour(float feltC)
    {
        if (feltC < PlayerVitals.ComfortLowC)
            return Comfortable.Lerp(Cold, Mathf.Clamp((PlayerVitals.ComfortLowC - feltC) / FullTintC, 0f, 1f));
        if (feltC > PlayerVitals.ComfortHighC)
            return Comfortable.Lerp(Hot, Mathf.Clamp((feltC - PlayerVitals.ComfortHighC) / FullTintC, 0f, 1f));
        return Comfortable;
    }

    public static string Text(float feltC, bool? fahrenheit = null)
    {
        // Only the degree sign is appended, with no C or F, so the unit letter never appears.
        return $"{GameSettings.Degrees(feltC, fahrenheit)}°";
    }
}
