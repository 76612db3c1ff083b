/*
 * Describes one camera shot: start and end values for position, look target and field of view,
 * plus a duration and a transition name.
 */
namespace Zalteno.Scenes.Cinematics;

public struct CinematicShot
{
    public Godot.Vector3 PosStart;
    public Godot.Vector3 PosEnd;
    public Godot.Vector3 TargetStart;
    public Godot.Vector3 TargetEnd;
    public float FovStart;
    public float FovEnd;
    public float Duration;
    public string TransitionType;
}
