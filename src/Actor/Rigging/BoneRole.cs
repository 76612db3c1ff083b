/*
 * Nine bone roles, declared from Torso through Tail, with Other last.
 */
namespace Zalteno.Core.Actor.Rigging;

public enum BoneRole
{
    Torso,
    Neck,
    Head,
    UpperLimb,
    Knee,
    Elbow,
    Extremity,
    Tail,
    Other
}
