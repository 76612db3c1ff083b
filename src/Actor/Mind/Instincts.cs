using Godot;
using System;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// <b>Escape</b>: flee from what is scaring this actor.
/// </summary>
public static class Instincts
{
    /// <summary>
    /// Where to run. The first try is directly away from <paramref name="threat"/>. If that heading
    /// ends in water or climbs too steeply, headings turned further and further to alternate sides
    /// are tried. <paramref name="side"/> is a signed lean that picks which side is tried first.
    ///
    /// <para>Each candidate heading is sampled <paramref name="lookahead"/> ahead on
    /// <paramref name="groundHeight"/> and checked against <paramref name="seaLevel"/>. If nothing
    /// usable is found, the straight-away heading is returned.</para>
    /// </summary>
    public static Vector3 EscapeHeading(
        Vector3 position,
        Vector3 threat,
        float lookahead,
        float side,
        float tieBreak,
        Func<float, float, float> groundHeight,
        float seaLevel
    ) {
        Vector3 away = position - threat; away.Y = 0f;
        // A horizontal distance under 0.1 is too short to give a stable direction.
        if (away.LengthSquared() < 0.01f)
        {
            // threat right on top: the tie-break picks the direction.
            float a = (float)(tieBreak * Math.PI * 2.0);
            // A tieBreak in 0..1 maps onto a full turn of the circle.
            away = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }
        away = away.Normalized();
        // A zero lean counts as positive.
        float oppose = side >= 0f ? 1f : -1f;
        // straight away first, then headings turned alternately further to either side.
        float[] candidates = { 0f, 35f, -35f, 70f, -70f, 110f, -110f };
        foreach (float off in candidates)
        {
            // Rotating about Up keeps the heading horizontal. A negative lean mirrors the whole
            // sequence of offsets.
            Vector3 direction = away.Rotated(Vector3.Up, Mathf.DegToRad(off * oppose));
            float px = (float)(position.X + direction.X * lookahead);
            float pz = (float)(position.Z + direction.Z * lookahead);
            float h = groundHeight(px, pz);
            // The sample must be at least 0.4 above sea level and must rise less than 0.7 of the
            // lookahead. With a lookahead of 10 the climb must be under 7. Downhill always passes
            // the slope test.
            if (h >= seaLevel + 0.4f && h - (float)position.Y < lookahead * 0.7f)
                return direction;
        }
        // no usable heading: running straight away still beats standing still.
        return away;
    }
}
