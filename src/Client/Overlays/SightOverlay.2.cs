using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// The scope lens. When the held sight has an overlay and the camera rig
/// has settled far enough into aiming, a full-screen shader pass draws the
/// lens and a reticle.
/// <para>
/// The reticle is offset by the direction from the optic's sight point to
/// its front point, taken into camera space and scaled to the lens.
/// </para>
/// </summary>
public partial class SightOverlay : ColorRect
{
    /// <summary>The player whose held sight drives the lens.</summary>
    public PlayerController Body { get; set; }

    private ShaderMaterial _material;

    public bool Showing => Visible;

    /// <summary>0..1 settle of the rig's aim blend while a non-open sight is
    /// held; 0 for open sights.</summary>
    public float OpticBlend { get; private set; }

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
        Color = Colors.White;
        _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/SightOverlay.gdshader") };
        Material = _material;
        Visible = false;
    }

    public override void _Process(double delta)
    {
        // no aim blend while the rig is riding something
        var rig = CameraRig();
        // A rig that is riding something counts as not aiming, so both the optic blend and the
        // lens opening drop to zero while riding.
        float blend = rig?.Ride == null ? (rig?.AimBlend ?? 0f) : 0f;
        // SmoothStep maps blends below 0.4 to 0 and above 0.9 to 1; a blend of 0.65 gives 0.5.
        OpticBlend = Body?.Sight != null && Body.Sight.Kind != SightSpec.SightKind.Open
            ? Mathf.SmoothStep(0.4f, 0.9f, blend) : 0f;
        if (Body?.Sight is not SightSpec sight || !sight.HasOverlay)
        { Visible = false; return; }
        // The lens needs the camera's basis and field of view, so without a camera the overlay
        // hides.
        if (CameraRig()?.Camera is not { } cam) { Visible = false; return; }
        float opening = ThirdPersonCamera.ScopeSettle(blend);
        // Below 0.01 the lens would be invisible, so the shader pass is skipped entirely.
        if (opening < 0.01f) { Visible = false; return; }
        Vector2 eyeOff = Vector2.Zero;
        if (Body.HeldWeaponInstance is Node3D weaponNode)
        {
            var opticNode = WeaponModules.In(weaponNode, "optic");
            if (opticNode?.FindChild("Sight", true, false) is Node3D sightNode
                && opticNode.FindChild("Front", true, false) is Node3D frontNode)
            {
                // sight-to-front direction, in camera space
                Vector3 dir = (frontNode.GlobalPosition - sightNode.GlobalPosition).Normalized();
                var local = cam.GlobalBasis.Inverse() * dir;
                // Only a direction pointing forward from the camera is projected; near or behind
                // the image plane the division would blow up or flip, so the reticle stays
                // centred.
                if (local.Z < -0.1f)
                {
                    // Dividing by depth gives screen-plane offsets; a direction of (0.1, 0, -1)
                    // gives (0.1, 0).
                    var xy = new Vector2(local.X / -local.Z, -local.Y / -local.Z); // tan factors at depth 1
                    // the lens's span at depth 1 for the camera's field of view
                    float lens = sight.Lens * 2f * Mathf.Tan(Mathf.DegToRad(cam.Fov) * 0.5f);
                    // The offset is expressed in lens spans, so with a lens span of 0.2 an xy of
                    // 0.1 becomes 0.5; the floor keeps a zero lens or field of view from dividing
                    // by zero.
                    eyeOff = xy / Mathf.Max(lens, 0.0001f);
                }
            }
        }
        Visible = true;
        var mat = _material;
        mat.SetShaderParameter(ParamBlend, opening);
        mat.SetShaderParameter(ParamRadius, sight.Lens);
        mat.SetShaderParameter(ParamEyeOff, eyeOff);
        mat.SetShaderParameter(ParamReticle, sight.Reticle);
    }

    /// <summary>The camera rig above the viewport's current camera.</summary>
    private ThirdPersonCamera CameraRig()
    {
        // Walks up from the active camera so a rig placed anywhere above it is found.
        for (var n = GetViewport()?.GetCamera3D() as Node; n != null; n = n.GetParent())
            if (n is ThirdPersonCamera rig) return rig;
        return null;
    }

    private static readonly StringName ParamBlend = "blend";
    private static readonly StringName ParamRadius = "radius";
    private static readonly StringName ParamEyeOff = "eye_off";
    private static readonly StringName ParamReticle = "reticle";
}
