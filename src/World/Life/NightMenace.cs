/*
 * Maps elapsed in-game days to a menace level from 0 to 1 and turns it into gains for notice and
 * dread.
 */
using Godot;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Life;

public static class NightMenace
{
    public const double RampDays = 30;
    public const float MaxNoticeGain = 0.65f;
    public const float MaxDreadGain = 0.8f;

    public static float At(double day)
    {
        // The level eases in and out over RampDays. Day 15 gives 0.5, and day 30 onward stays at
        // 1.
        return Mathf.SmoothStep(0f, 1f, (float)Mathf.Clamp(day / RampDays, 0, 1));
    }

    public static float Now()
    {
        return At((TimeManager.Instance?.TotalInGameSeconds ?? 0) / 86_400.0);
    }

    public static float NoticeScale(float menace)
    {
        return 1f + Mathf.Clamp(menace, 0f, 1f) * MaxNoticeGain;
    }

    public static float DreadScale(float menace)
    {
        return 1f + Mathf.Clamp(menace, 0f, 1f) * MaxDreadGain;
    }
}
