using Godot;

namespace Zalteno.Core.Actor.Rigging;

/// <summary>
/// An in-place clip's sweep about vainer wherever it was captured ([voo-projection]) — turns
/// can't be played out from rest to a runtime angle. <see cref="Of"/> unwinds the sweep to
/// start at 0 and measures the accumulated angle against the clip's clock; per recording it
/// writes a <c>turn_times</c> meta (accumulated -> clip time: what the controller's playhead
/// turns by) and a <c>turn_angles</c> meta (clip clock -> accumulated: what the body's scrub
/// reads as the clip plays). Generic over axis ([sail-buoyancy]) — measured along the gravity
/// axis already baked into the clip.
/// </summary>
public sealed class TurnClip
{
    private const string MetaTimes = "turn_times";

    private const string MetaAngles = "turn_angles";

    private readonly float[] _times;

    private readonly float[] _angles;

    private TurnClip(float[] times, float[] angles)
    {
        _times = times;
        _angles = angles;
    }

    /// <summary>The swept angle ([rigging-control]) — magnitude, the only number that
    /// consumers want from a signed rotation.</summary>
    public float Total => _angles[^1];

    /// <summary>The clip's full clock.</summary>
    public float Duration => _times[^1];

    /// <summary>The clip time that reaches <paramref name="angle"/> — the inverse of the
    /// accumulated-angle column: <c>TimeAt(Total) == Duration</c> and
    /// <c>TimeAt(45°) == TimeAt(90°) / 2</c> run the same. Piecewise-linear between
    /// keyframes; out-of-range angles saturate to the clip's ends.</summary>
    public float TimeAt(float angle)
    {
        if (angle <= 0f)
        {
            return 0f;
        }

        if (angle >= Total)
        {
            return Duration;
        }

        // The running maximum keeps _angles non-decreasing, which BinarySearch requires. On a flat
        // stretch it may hit any of the equal keys.
        int index = System.Array.BinarySearch(_angles, angle);
        if (index >= 0)
        {
            return _times[index];
        }

        // Here _angles[index - 1] < angle < _angles[index]. Since _angles[0] is 0 and angle lies
        // strictly between 0 and Total, both neighbours exist.
        index = ~index;
        float span = _angles[index] - _angles[index - 1];
        // Very small spans fall back to the earlier key's time instead of dividing by nearly zero.
        float weight = span > 1e-6f ? (angle - _angles[index - 1]) / span : 0f;
        return Mathf.Lerp(_times[index - 1], _times[index], weight);
    }

    /// <summary>The clip's measured turn table — unwound and baked once, cached
    /// in the clip's own metadata ([clip-bake]).</summary>
    public static TurnClip Of(Animation clip, string bone = "Hips")
    {
        // The cache hit also stops the keys from being unwound a second time. Both metas are
        // always written together, so checking one is enough.
        if (clip.HasMeta(MetaTimes))
        {
            return new TurnClip(clip.GetMeta(MetaTimes).AsFloat32Array(), clip.GetMeta(MetaAngles).AsFloat32Array());
        }

        int track = -1;
        for (int index = 0; index < clip.GetTrackCount(); index++)
        {
            if (clip.TrackGetType(index) == Animation.TrackType.Rotation3D
                && clip.TrackGetPath(index).GetConcatenatedSubNames() == bone)
            {
                track = index;
                break;
            }
        }

        // A missing bone track or a single key yields null. The clip is left untouched and gets no
        // meta.
        int count = track < 0 ? 0 : clip.TrackGetKeyCount(track);
        if (count < 2)
        {
            return null;
        }

        var times = new float[count];
        var angles = new float[count];
        var turnings = new float[count];
        Quaternion initial = clip.TrackGetKeyValue(track, 0).AsQuaternion();
        float angle = 0f;
        for (int index = 0; index < count; index++)
        {
            times[index] = (float)clip.TrackGetKeyTime(track, index);

            // The per-keyframe turning, measured from the first keyframe and unwrapped
            // against the running total: each step is taken the short way round from the
            // previous keyframe, so a spin past the 180° seam keeps accumulating instead of
            // snapping back.
            Quaternion current = clip.TrackGetKeyValue(track, index).AsQuaternion();
            float delta = Twist(current * initial.Inverse());
            // For example, a running angle of 170° and a raw twist of -170° wrap to a 20° step,
            // giving 190°.
            delta = (float)(angle + Mathf.Wrap(delta - angle, -Mathf.Pi, Mathf.Pi));
            angle = delta;
            turnings[index] = delta;
        }

        // The sweep runs whichever way the net turning does ([controller-steering], the
        // bake commitment) — turn and sway serve right and left both; the meta carries the
        // magnitude, a mirrored import yields the other sense.
        float sign = turnings[^1] < 0f ? -1f : 1f;

        // Not a turner ([move-idle-surge]) — under 20°: an in-place twitch. Declined, so
        // every consumer plays it plain; the caller's state match keeps the condition.
        if (Mathf.Abs(turnings[^1]) < Mathf.DegToRad(20f))
        {
            return null;
        }

        float max = 0f;
        for (int index = 0; index < count; index++)
        {
            // A backswing holds the table flat, never lower.
            max = Mathf.Max(max, turnings[index] * sign);
            angles[index] = max;
        }

        // Unwound on its own axis ([controller-locomotion]) — the in-place turners have one
        // too: vainer stands wherever a player pointed it, so an idle inheriting an
        // off-global heading drags its whole body in the direction the clip is spinning
        // them. The header's axis-generality rides the same fix.
        for (int index = 0; index < count; index++)
        {
            // Pre-multiplying applies the counter-turn about global Up.
            clip.TrackSetKeyValue(track, index, new Quaternion(Vector3.Up, -turnings[index]) * clip.TrackGetKeyValue(track, index).AsQuaternion());
        }

        clip.SetMeta(MetaTimes, times);
        clip.SetMeta(MetaAngles, angles);
        return new TurnClip(times, angles);
    }

    /// <summary>The swept angle of a rotation's <c>Forward</c>-axis turning — twist from
    /// identity, wrapped into (-180, 180]: how many degrees the rotation carries the
    /// forward heading around <c>Up</c>. The angle the in-place turn-clip meta ([clip-bake])
    /// rides on, and every caller measuring the same way ([rigging-control]).</summary>
    public static float Twist(Quaternion q)
    {
        // For example, a 90° turn about Y has Y = W ≈ 0.707, so atan2 gives 45° and doubling gives
        // 90°.
        return (float)Mathf.Wrap(2.0 * Mathf.Atan2(q.Y, q.W), -Mathf.Pi, Mathf.Pi);
    }
}
