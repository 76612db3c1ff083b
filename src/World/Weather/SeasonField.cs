using System;
using Godot;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Weather;

/// <summary>Сезоны как вес над годом <c>[зима, весна, лето, осень]</c>.</summary>
public static class SeasonField
{
    /// <summary>Вес по умолчанию: всё лето.</summary>
    public static readonly Vector4 Summer = new(0f, 1f, 0f, 0f);

    /// <summary>Доля сезона, за которую вес перетекает в соседа.</summary>
    private const float Blend = 0.13f;

    /// <summary>Вес сезонов в текущую дату, суммирующийся к единице.</summary>
    public static Vector4 Weights(TimeManager? time)
    {
        // Without a clock or with a zero-length year there is no position to place, so the mix
        // falls back to the default summer weight.
        if (time == null || time.DaysPerYear <= 0) return Summer;
        // DayOfYear целочисленно внутри года; доля дня должна войти, иначе вес меняется скачком
        // раз в сутки.
        float dayIndex = time.DayOfYear - 1 + (time.Hour * 60f + time.Minute) / 1440f
                       - time.SpringStartDay;
        return Weights(dayIndex / time.DaysPerSeason);
    }

    /// <summary>Четыре трапециевидных окна от <c>position</c> в сезонах.</summary>
    public static Vector4 Weights(float position)
    {
        position = Mathf.PosMod(position, 4f);
        Span<float> w = stackalloc float[4];
        float sum = 0f;
        for (int i = 0; i < 4; i++)
        {
            float d = Mathf.Abs(position - (i + 0.5f));
            // Distance is taken around the year loop, so winter's window wraps past the end into
            // the start.
            d = Mathf.Min(d, 4f - d);
            // Each window is flat at 1 within 0.37 of its center and reaches 0 by 0.63, so only
            // neighbours overlap near borders.
            w[i] = 1f - Mathf.SmoothStep(0.5f - Blend, 0.5f + Blend, d);
            sum += w[i];
        }
        // Dividing by the sum keeps the weights at one through the overlaps; e.g. at a border both
        // give 0.5.
        return sum > 0f ? new Vector4(w[0], w[1], w[2], w[3]) / sum : Summer;
    }
}
