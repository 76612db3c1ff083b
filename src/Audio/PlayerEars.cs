using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Audio;

/// <summary>Where the player's head is for hearing purposes.</summary>
public partial class PlayerEars : AudioListener3D
{
    private const float Standing = 1.65f;
    private const float Crouched = 1.15f;

    public override void _Ready()
    {
        // Nodes with a higher process priority run later in the frame.
        ProcessPriority = 110;
        // The pose is set by hand each frame from an already interpolated origin.
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
    }

    public override void _Process(double delta)
    {
        // With no unseated player or no camera, the ears step aside so Godot falls back to the
        // camera.
        if((GetParent() as ThirdPersonCamera)?.Target is not PlayerController { IsSeated: false } pc ||
            !GodotObject.IsInstanceValid(pc) || GetViewport()?.GetCamera3D() is not { } camera)
        {
            if(IsCurrent())
            {
                ClearCurrent();
            }

            return;
        }

        // Facing comes from the camera and position from the player. For example, a crouching
        // player's ears sit 1.15 above its origin.
        GlobalTransform = new Transform3D(camera.GlobalBasis,
            pc.GetGlobalTransformInterpolated().Origin +
            Vector3.Up * (pc.IsCrouching ? Crouched : Standing));

        if(!IsCurrent())
        {
            MakeCurrent();
        }
    }

    /// <summary>Where an emitter is heard from: the ears if they are live, else the camera.</summary>
    public static Vector3? HeardFrom(Viewport? viewport)
    {
        // Godot resolves a positional sound through its *current* AudioListener3D.
        // When nothing is current, it uses the camera instead.
        if(viewport?.GetAudioListener3D() is not { } listener ||
            !GodotObject.IsInstanceValid(listener))
        {
            return viewport?.GetCamera3D()?.GlobalPosition;
        }

        return listener.GlobalPosition;
    }
}
