namespace Zalteno.Core.Audio;

using System;
using Godot;
using Zalteno.Core.World;

/// <summary>
/// Thirteen rays from the listener - eight level around the horizon,
/// one straight up, four slanted upward - cast round-robin, one per
/// frame, and folded into an <see cref="Enclosure"/> once each full set
/// is in. The reverb eases toward the settings that enclosure calls for.
/// </summary>
public sealed partial class AcousticProbe : Node
{
    public const string NodeName = "AcousticProbe";
    public const int RayCount = 13;
    public const int LevelRays = 8;
    public const int SlantedRays = 4;

    /// <summary>
    /// Collision layers the probe rays test against.
    /// </summary>
    public const uint Mask = 705;

    /// <summary>
    /// Latest distance per ray. Slots refill one per frame, so each summary mixes readings from 13
    /// consecutive frames.
    /// </summary>
    readonly float[] _distance = new float[RayCount];

    int _next;
    ReverbSettings _current = ReverbSettings.Dry;
    ReverbSettings _target = ReverbSettings.Dry;

    /// <summary>
    /// The settings last pushed to the audio buses; null until the first push.
    /// </summary>
    ReverbSettings? _applied;

    /// <summary>
    /// The enclosure measured by the last full set of rays.
    /// </summary>
    public Enclosure Place { get; private set; } = Enclosure.Open;

    public ReverbSettings Current => _current;

    /// <summary>
    /// The cast direction behind an index. Level rays spread evenly through
    /// 360 degrees, index 8 points straight up, and the four slanted rays
    /// rise at 45 degrees, turned 45 degrees from the level ones.
    /// </summary>
    public static Vector3 Direction(int index)
    {
        if (index < LevelRays)
        {
            // Index 0 points along +Z and index 2 along +X, 45 degrees per step.
            float angle = (float)(index * 2.0 * Math.PI / LevelRays);
            return new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
        }

        if (index == LevelRays)
        {
            return Vector3.Up;
        }

        // Index 9 sits at 45 degrees round and index 10 at 135. A Y equal to the horizontal length
        // of 1 gives the 45 degree rise.
        float slant = (float)((index - LevelRays - 1) * 2.0 * Math.PI / SlantedRays + Math.PI / 4.0);
        return new Vector3(Mathf.Sin(slant), 1, Mathf.Cos(slant)).Normalized();
    }

    /// <summary>
    /// Folds the 13 distances, in ray order, into one <see cref="Enclosure"/>:
    /// eight level, one up, four slanted.
    /// </summary>
    public static Enclosure Summarise(float[] distances) =>
        Acoustics.Measure(
            distances.AsSpan(0, LevelRays),
            distances[LevelRays],
            distances.AsSpan(LevelRays + 1, SlantedRays));

    /// <summary>
    /// Slots not yet cast read as misses.
    /// </summary>
    public override void _Ready() => Array.Fill(_distance, Acoustics.ProbeReach);

    public override void _Process(double delta)
    {
        Vector3? heard = PlayerEars.HeardFrom(GetViewport());
        if (heard.HasValue)
        {
            Cast(heard.Value);
        }
        else
        {
            // No listener: reset the probe and ease back to dry.
            Array.Fill(_distance, Acoustics.ProbeReach);
            // Restart at ray 0 so the next summary rests on a full set.
            _next = 0;
            Place = Enclosure.Open;
            _target = ReverbSettings.Dry;
        }

        // Easing runs with or without a listener, so losing it fades the reverb to dry instead of
        // cutting it.
        _current = Acoustics.Ease(_current, _target, (float)delta);

        // Push to the buses only when the settings change.
        if (_applied != _current)
        {
            // Record equality compares values, and the null start makes the first frame always
            // push.
            _applied = _current;
            AudioBuses.SetReverb(_current);
        }
    }

    /// <summary>
    /// Casts every ray at once from a point and summarises them.
    /// </summary>
    internal static Enclosure Survey(Vector3 from)
    {
        // Casts all 13 rays in one call, unlike the one-per-frame rotation in Cast, into a fresh
        // array each time.
        float[] distances = new float[RayCount];
        for (int ray = 0; ray < RayCount; ray++)
        {
            distances[ray] = Distance(from, ray);
        }

        return Summarise(distances);
    }

    static float Distance(Vector3 from, int ray)
    {
        Vector3 to = from + (Direction(ray) * Acoustics.ProbeReach);
        RayHit hit = Rays.Cast(null, from, to, Mask);
        return (float)(hit.Collided ? from.DistanceTo(hit.Position) : Acoustics.ProbeReach);
    }

    void Cast(Vector3 from)
    {
        _distance[_next] = Distance(from, _next);
        // _next is 0 exactly when ray 12 has just been cast.
        _next = (_next + 1) % RayCount;

        // A full set has been cast: measure the place and retarget the reverb.
        if (_next == 0)
        {
            Place = Summarise(_distance);
            _target = Acoustics.ReverbFor(Place);
        }
    }
}

/// <summary>
/// How enclosed the listener is: the share of level rays that escaped,
/// how much roof is overhead from 0 to 1, and the mean distance of the
/// level rays that hit something.
/// </summary>
public readonly record struct Enclosure(float Openness, float Roof, float MeanDistance)
{
    /// <summary>
    /// Nothing in reach and no roof: <see cref="AcousticProbe"/>'s idle value.
    /// </summary>
    public static Enclosure Open => new(1f, 0f, Acoustics.ProbeReach);
}

/// <summary>
/// Turns probe distances into an <see cref="Enclosure"/> and an enclosure
/// into reverb settings, and holds the occlusion levels.
/// </summary>
public static class Acoustics
{
    /// <summary>
    /// A probe ray's reach in metres; a miss reads as this distance.
    /// </summary>
    public const float ProbeReach = 40f;

    /// <summary>
    /// Up and slanted rays that hit below this many metres count as roof.
    /// </summary>
    public const float RoofHeight = 12f;

    /// <summary>
    /// Level rays at or beyond this many metres count as open.
    /// </summary>
    public const float OpenDistance = 25f;

    public const int MostWalls = 2;

    /// <summary>
    /// Unpacks ray distances into an <see cref="Enclosure"/>.
    /// </summary>
    /// <param name="level">
    /// The level distances, ray order.
    /// </param>
    /// <param name="up">
    /// The roof ray's distance.
    /// </param>
    /// <param name="slanted">
    /// The slanted distances; empty when they were not cast.
    /// </param>
    public static Enclosure Measure(
        ReadOnlySpan<float> level,
        float up,
        ReadOnlySpan<float> slanted)
    {
        int open = 0;
        int walls = 0;
        float reachSum = 0f;
        int reached = 0;

        foreach (float distance in level)
        {
            // walls counts level rays, not obstacles. If 6 of 8 rays reach 25 m or more, openness
            // is 0.75.
            walls++;
            if (distance >= OpenDistance)
            {
                open++;
            }

            // Only hits count toward the mean distance.
            if (distance < ProbeReach)
            {
                reachSum += distance;
                reached++;
            }
        }

        // An up hit at 5 m plus 2 of 4 slanted hits under 12 m gives a roof of 0.5 + 0.25 = 0.75.
        int shut = 0;
        foreach (float distance in slanted)
        {
            if (distance < RoofHeight)
            {
                shut++;
            }
        }

        // Half the roof comes from the up ray, half from the share of
        // slanted rays that hit low.
        float roof = Math.Clamp(
            (up < RoofHeight ? 0.5f : 0f)
            + (slanted.Length == 0 ? 0f : 0.5f * shut / slanted.Length),
            0f,
            1f);

        // No level rays reads as fully open, and no hits reads as ProbeReach.
        float openness = walls == 0 ? 1f : (float)open / walls;
        float meanDistance = reached == 0 ? ProbeReach : reachSum / reached;
        return new(openness, roof, meanDistance);
    }

    /// <summary>
    /// The bus settings behind an <see cref="Enclosure"/>: room size from the
    /// mean distance, damping and wet from the roof and the closed share.
    /// </summary>
    public static ReverbSettings ReverbFor(Enclosure place)
    {
        // Openness 0.25 with a full roof gives 0.45 + 0.5 = 0.95, so wet is 0.32 * 0.95 * 1 =
        // 0.304. Open ground with no roof gives wet 0.
        float clamped = Math.Clamp(
            ((1f - place.Openness) * 0.6f) + (place.Roof * 0.5f),
            0f,
            1f);
        // A mean hit distance of 10 m gives 0.4, and 23.75 m or more caps at 0.95.
        float roomSize = Math.Clamp(place.MeanDistance / OpenDistance, 0.1f, 0.95f);
        float damping = Mathf.Lerp(0.7f, 0.35f, place.Roof);
        float wet = 0.32f * clamped * (0.5f + (0.5f * place.Roof));
        return new(roomSize, damping, wet);
    }

    /// <summary>
    /// One step toward the target, exponentially in time with the given
    /// time constant. A wet level fading to nothing snaps to zero once it
    /// is negligible.
    /// </summary>
    public static ReverbSettings Ease(
        ReverbSettings from,
        ReverbSettings to,
        float dt,
        float seconds = 0.9f)
    {
        // At 60 frames a second with 0.9 s, step is about 0.018. The 0.001 floor keeps a zero time
        // constant from dividing by zero.
        float step = 1f - MathF.Exp(-dt / Math.Max(seconds, 0.001f));
        float wet = Mathf.Lerp(from.Wet, to.Wet, step);
        return new(
            Mathf.Lerp(from.RoomSize, to.RoomSize, step),
            Mathf.Lerp(from.Damping, to.Damping, step),
            wet < 0.003f && to.Wet <= 0f ? 0f : wet);
    }

    /// <summary>
    /// The bus a sound behind <paramref name="walls"/> walls plays through.
    /// </summary>
    public static string OcclusionBus(int walls) => walls switch
    {
        > 1 => "SFX Walled",
        > 0 => "SFX Muffled",
        _ => "SFX",
    };

    /// <summary>
    /// The same occlusion in dB.
    /// </summary>
    public static float OcclusionDb(int walls) => walls switch
    {
        > 1 => -10f,
        > 0 => -5f,
        _ => 0f,
    };

    /// <summary>
    /// Whether a distance lies in the range worth casting for: beyond 2 and
    /// under 400 metres.
    /// </summary>
    public static bool WorthCasting(float distance) => distance > 2f && distance < 400f;
}
