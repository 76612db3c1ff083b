/*
 * Start and end values for position, target and field of view, plus duration and transition.
 */
namespace Zalteno.Scenes.Cinematics;

using Godot;

public struct CinematicShot
{
    public Vector3 PosStart, PosEnd;
    public Vector3 TargetStart, TargetEnd;
    public float FovStart, FovEnd;
    public float Duration;
    public string TransitionType;
}
