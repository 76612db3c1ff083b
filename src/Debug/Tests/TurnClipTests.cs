using Godot;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The turn as an animation: mecanim's body transform offset, for a rig that
/// turns by animation rather than by IK. Built rather than loaded, so what is
/// asserted is what <see cref="TurnClip"/> reads, and nothing else.
/// </summary>
public static class TurnClipTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a turn clip's hips yaw is taken out, the tilt and the other bones stay",
            YawIsStripped);
        suite.Test("a clip time is found from the angle turned, and back",
            TimeFollowsAngle);
        suite.Test("a clip is stripped once however often it is asked for",
            StrippedOnce);
        suite.Test("a clip that barely turns is not a turn clip",
            SmallTurnIsRefused);
    }

    /// <summary>A clip that turns <paramref name="degrees"/>, eased, with a 5 degree tilt forwards
    /// built into it as well - so the test shows what is taken out is the yaw, not the tilt and
    /// not the whole pose.</summary>
    private static Animation Make(float degrees)
    {
        // One second long with keys every tenth, so the clip's duration is checked against exactly
        // 1.
        Animation anim = new() { Length = 1f };
        int track = anim.AddTrack(Animation.TrackType.Rotation3D);
        // The node path names the skeleton, and its subname names the bone, which is the one
        // TurnClip.Of is given as "Hips".
        anim.TrackSetPath(track, new NodePath("Skeleton:Hips"));

        Quaternion tilt = new Quaternion(Vector3.Right, Mathf.DegToRad(5.0f));
        for (int key = 0; key <= 10; key++)
        {
            float t = key / 10.0f;
            // Smoothstep, which is symmetric about t = 0.5. At t = 0.1 only 2.8% of the turn is
            // done, and at t = 0.5 half of it is.
            float eased = t * t * (3.0f - 2.0f * t);
            // Yaw times tilt, so the tilt is about the already turned right axis and reads back as
            // X in YXZ order.
            anim.RotationTrackInsertKey(track, t,
                new Quaternion(Vector3.Up, Mathf.DegToRad(degrees * eased)) * tilt);
        }

        return anim;
    }

    private static void YawIsStripped()
    {
        Animation anim = Make(90.0f);

        TurnClip clip = TurnClip.Of(anim, "Hips");
        SelfTest.Assert.True(clip != null, "a clip that turns 90 degrees is a turn clip");
        SelfTest.Assert.Near(Mathf.DegToRad(90.0f), clip.Total, 0.01f,
            "the clip turns 90 degrees");
        SelfTest.Assert.Near(1.0f, clip.Duration, 0.001f, "the clip is a second long");

        // Every key of what the clip now plays: not turned, but still tilted forwards.
        for (int key = 0; key < anim.TrackGetKeyCount(0); key++)
        {
            Quaternion pose = (Quaternion)anim.TrackGetKeyValue(0, key);

            // Measured against the first key, so only a change in yaw across the clip counts as
            // turning.
            Quaternion turn = pose * ((Quaternion)anim.TrackGetKeyValue(0, 0)).Inverse();
            SelfTest.Assert.Near(0.0f, TurnClip.Twist(turn), 0.01f,
                $"key {key} no longer turns");

            Vector3 angles = pose.GetEuler(EulerOrder.Yxz);
            SelfTest.Assert.Near(5.0d, Mathf.RadToDeg(angles.X), 0.05f,
                $"key {key} keeps its forward tilt");
        }
    }

    private static void TimeFollowsAngle()
    {
        // A negative yaw about Up is a turn to the right.
        TurnClip clip = TurnClip.Of(Make(-90.0f), "Hips");

        // Turned the way the rig does.
        SelfTest.Assert.Near(Mathf.DegToRad(90.0f), clip.Total, 0.01f,
            "a turn to the right counts as a positive angle");

        SelfTest.Assert.Near(0.0f, clip.TimeAt(0.0f), 0.001f, "at the start no time has passed");
        SelfTest.Assert.Near(1.0f, clip.TimeAt(clip.Total), 0.001f,
            "at the end the whole clip has");

        // The easing is symmetric, so half the turn is half the time.
        SelfTest.Assert.Near(0.5f, clip.TimeAt(clip.Total * 0.5f), 0.01f,
            "half the turn is half the time of a symmetric ease");
        // 10% of the angle is reached near t = 0.2, where the ease gives 0.104, so its time is
        // about twice 0.1.
        SelfTest.Assert.True(clip.TimeAt(clip.Total * 0.1f) > 0.1f,
            "the slow start of an eased turn is quickly through, in time, per degree: it takes longer");

        // And the mapping only ever moves forwards.
        float previous = -1.0f;
        // There are 21 samples, from no turn through the whole turn inclusive.
        for (int step = 0; step <= 20; step++)
        {
            float time = clip.TimeAt(clip.Total * step / 20.0f);
            SelfTest.Assert.True(time >= previous, "more turned is never earlier");
            previous = time;
        }
    }

    /// <summary>The clip is rewritten when it is read, and read more than once - a character is
    /// spawned, and the clip is the character's own resource, so a respawn reads it again. Done
    /// twice, it would be taken apart again.</summary>
    private static void StrippedOnce()
    {
        Animation anim = Make(90.0f);

        TurnClip first = TurnClip.Of(anim, "Hips");
        // The same Animation is passed again, which is where a second stripping would show.
        TurnClip reread = TurnClip.Of(anim, "Hips");

        SelfTest.Assert.True(reread != null, "asked again, the clip is still a turn clip");
        SelfTest.Assert.Near(first.Total, reread.Total, 0.0001f, "the same turn");
        SelfTest.Assert.Near(first.TimeAt(0.7f), reread.TimeAt(0.7f), 0.0001f, "the same curve");
    }

    private static void SmallTurnIsRefused()
    {
        // The 5 degree tilt is still there, so the refusal comes from the small yaw alone.
        SelfTest.Assert.True(TurnClip.Of(Make(8.0f), "Hips") == null,
            "a clip that turns 8 degrees has no turn in it");
        // This animation has no tracks at all.
        SelfTest.Assert.True(TurnClip.Of(new Animation { Length = 1f }, "Hips") == null,
            "a clip with no hips has none either");
    }
}
