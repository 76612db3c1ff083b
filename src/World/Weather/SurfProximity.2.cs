using System;
using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>Как близко море, по кольцам выборок высоты — без рейкаста.</summary>
public static class SurfProximity
{
    /// <summary>Радиус слышимости.</summary>
    public const float AudibleRange = 600f;

    /// <summary>Максимальная громкость — до этого расстояния.</summary>
    private const float FullWithin = 40f;

    /// <summary>Высота над уровнем моря, на которой слышимость сходит на нет.</summary>
    private const float HeightFade = 120f;

    private const int Bearings = 16;

    /// <summary>Радиусы колец выборки, от ближнего к дальнему.</summary>
    private static readonly float[] Rings = { 10f, 20f, 40f, 80f, 160f, 320f, 600f };

    /// <summary>Радиус первого кольца, на котором хотя бы одна выборка высоты ниже нуля;
    /// 0, если точка сама в море; бесконечность, если моря нет ни на одном кольце.</summary>
    public static float DistanceToSea(Func<float, float, float> height, float x, float z)
    {
        // The point itself is checked first so standing in the sea gives zero without sampling
        // rings.
        if (height(x, z) < 0f) return 0f;
        foreach (float r in Rings)
        {
            for (int i = 0; i < Bearings; i++)
            {
                // With 16 bearings the samples are 22.5 degrees apart; a narrow inlet between two
                // of them is missed.
                float a = i * 2f * Mathf.Pi / Bearings;
                if (height(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r) < 0f) return r;
            }
        }
        // No negative sample on any ring, up to 600, means no sea is found.
        return float.PositiveInfinity;
    }

    /// <summary>Громкость из расстояния и высоты: 1 вблизи моря, 0 от AudibleRange и дальше,
    /// ослабевает с высотой над уровнем моря.</summary>
    public static float Loudness(float distanceToSea, float heightAboveSea)
    {
        // Infinity from DistanceToSea and anything at or past the audible range give silence
        // before the smoothstep runs.
        if (!float.IsFinite(distanceToSea) || distanceToSea >= AudibleRange) return 0f;
        float near = 1f - Mathf.SmoothStep(FullWithin, AudibleRange, distanceToSea);
        // The first 5 units above sea count as level; e.g. height 65 gives depth 1 - 60/120 = 0.5.
        float depth = 1f - Mathf.Clamp(Mathf.Max(0f, heightAboveSea - 5f) / HeightFade, 0f, 1f);
        return near * depth;
    }
}
