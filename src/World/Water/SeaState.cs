using System;
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// The sea's own wind: a sea takes minutes of steady weather to build up, to calm down
/// and to turn, so the ocean follows the smoothed weather wind slowly.
/// </summary>
public static class SeaState
{
    /// <summary>Seconds for the sea to close about two thirds of the gap to a new wind.</summary>
    public const float BuildSeconds = 480f;

    /// <summary>Seconds for the sea to turn about two thirds of the way to a new heading.</summary>
    public const float TurnSeconds = 480f;

    /// <summary>
    /// The sea's wind speed after <paramref name="delta"/> seconds of <paramref name="wind"/>.
    /// A minute of gale moves it about an eighth of the way; half an hour, nearly all of it.
    /// </summary>
    public static float Build(float sea, float wind, float delta) =>
        Mathf.Lerp(sea, wind, 1f - MathF.Exp(-delta / BuildSeconds));

    /// <summary>
    /// The sea's heading in radians after <paramref name="delta"/> seconds of wind from
    /// <paramref name="windAngle"/>, turning the short way round.
    /// </summary>
    public static float Turn(float seaAngle, float windAngle, float delta) =>
        Mathf.LerpAngle(seaAngle, windAngle, 1f - MathF.Exp(-delta / TurnSeconds));
}
