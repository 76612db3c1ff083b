using System;
using Godot;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Menace rises with in-game days and scales how much animals notice and how much dread they bring.
/// </summary>
public static class NightMenace
{
    /// <summary>The world-days the dark takes to build to full.</summary>
    public const double RampDays = 30;

    /// <summary>Full dark makes an animal notice about two thirds more than full light does.</summary>
    public const float MaxNoticeGain = 0.65f;

    /// <summary>Full dark makes it about twice as terrifying.</summary>
    public const float MaxDreadGain = 0.8f;

    /// <summary>The menace waiting at a world-day, from nothing to full as the days build.</summary>
    public static float At(double day) =>
        Mathf.SmoothStep(0f, 1f, (float)Mathf.Clamp(day / RampDays, 0, 1));

    /// <summary>The menace waiting now, on the current in-game day: 0 is no menace, 1 is full dark.</summary>
    public static float Now() =>
        At((TimeManager.Instance?.TotalInGameSeconds ?? 0) / TimeSpan.FromDays(1).TotalSeconds);

    /// <summary>How much more an animal notices at the given menace.</summary>
    public static float NoticeScale(float menace) => 1f + Mathf.Clamp(menace, 0f, 1f) * MaxNoticeGain;

    /// <summary>How much more dread the given menace brings.</summary>
    public static float DreadScale(float menace) => 1f + Mathf.Clamp(menace, 0f, 1f) * MaxDreadGain;
}
