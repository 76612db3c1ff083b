using System;
using Godot;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// Follows one animal's trail through the spoor: picks it up, keeps to it,
/// and loses it when no fresher readable foot is found.
/// </summary>
public sealed class TrailFollower
{
    /// <summary>The packed id of the animal whose trail this is, which keeps it on that one trail.</summary>
    public int Animal { get; private set; }

    /// <summary>
    /// Whether there is a trail being followed.
    /// </summary>
    public bool Following { get; private set; }

    /// <summary>When the foot it is following was laid, on the world's clock: a fresher one has to be newer than this.</summary>
    public double Time { get; private set; } = -1d;

    /// <summary>
    /// Take up the next foot of the trail, or lose it, and answer what just changed.
    /// </summary>
    public TrailStep Advance(Spoor spoor, Vector3 at, float radius, double now, float skill, Func<SpoorPoint, bool> wanted, out SpoorPoint mark)
    {
        // Capture these before the search: the filter must test the trail held when it began.
        bool had = Following;
        int follow = Animal;
        // With no trail any readable foot can start one. On a trail, only feet newer than the
        // current one and laid by the same animal count.
        if (spoor.Freshest(at, radius, now, skill, had ? Time : -1d,
            p => (!had || p.Animal == follow) && wanted(p), out mark))
        {
            // Picking up locks onto whichever animal laid the freshest foot.
            Animal = mark.Animal;
            Time = mark.Time;
            Following = true;
            return had ? TrailStep.Onward : TrailStep.PickedUp;
        }

        // With no trail and nothing found, nothing changes.
        if (!had) return TrailStep.None;
        // Clearing lets the next Advance pick up any animal's trail.
        Forget();
        return TrailStep.Lost;
    }

    public void Forget()
    {
        Following = false;
        Animal = 0;
        Time = -1d;
    }
}
