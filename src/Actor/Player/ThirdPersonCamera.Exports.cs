/*
 * Holds the camera's tunable settings for follow offsets, lag, look sensitivity, pitch limits,
 * zoom, aim, collision, ride and chase, along with its private runtime state and a nested helper
 * node. That helper node forwards each of its own _Process calls to the camera's EarlyLook method,
 * so look handling runs as a separate processing step. The helper only does this once its Camera
 * property has been assigned.
 */
using Godot;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Actor.Player;

public partial class ThirdPersonCamera : Node3D {
    private sealed partial class LookTick : Node {
        /// <summary>
        /// Starts out null and has to be assigned by whoever creates this node; until then the tick
        /// does nothing.
        /// </summary>
        public ThirdPersonCamera Camera { get; set; }

        public override void _Process(double delta) {
            // The null-conditional call skips EarlyLook while Camera is unset, so an unwired tick
            // node never throws.
            Camera?.EarlyLook(delta);
        }
    }

    [Export] public float FirstPersonEyeHeight { get; set; } = 1.65f;
    [Export] public float FirstPersonCrouchEyeHeight { get; set; } = 1.15f;
    [Export] public float FirstPersonEyeForwardOffset { get; set; } = 0.22f;
    private NodePath _targetPath = new NodePath();
    [Export] public float HeightOffset { get; set; } = 1.92f;
    [Export] public float CrouchHeightOffset { get; set; } = 1.2f;
    /// <summary>
    /// Godot range hints only bound the inspector slider, so values assigned from code are not
    /// clamped to 0 through 0.5.
    /// </summary>
    [Export(PropertyHint.Range, "0,0.5,0.005")] public float CrouchLag { get; set; } = 0.12f;
    [Export] public float ShoulderOffset { get; set; } = 0.55f;
    [Export(PropertyHint.Range, "0,1,0.005")] public float FollowLag { get; set; } = 0.08f;
    [Export(PropertyHint.Range, "0,0.5,0.005")] public float FollowLagY { get; set; } = 0.015f;
    [Export(PropertyHint.Range, "0,1,0.005")] public float SideOffsetLag { get; set; } = 0.1f;
    [Export] public bool ShoulderObstructionCheck { get; set; } = true;
    [ExportGroup("Look")]
    [Export(PropertyHint.Range, "0.0005,0.02,0.0005")] public float MouseSensitivity { get; set; } = 0.0032f;
    [Export] public float StickSensitivity { get; set; } = 3.2f;
    [Export(PropertyHint.Range, "0,0.1,0.002")] public float RotationLag { get; set; } = 0.02f;
    [Export] public bool SmoothMicroMovements { get; set; } = true;
    [Export(PropertyHint.Range, "0.1,1.0,0.05")] public float MicroSensitivityScale { get; set; } = 0.5f;
    [Export] public float DefaultPitchDegrees { get; set; } = -2.5f;
    /// <summary>
    /// The minimum pitch can only be set from -89 to 0 degrees in the inspector. The maximum on the
    /// next line can only be set from 0 to 89 degrees, so both limits stay short of straight down
    /// and straight up.
    /// </summary>
    [Export(PropertyHint.Range, "-89,0,1")] public float MinPitchDegrees { get; set; } = -70.0f;
    [Export(PropertyHint.Range, "0,89,1")] public float MaxPitchDegrees { get; set; } = 80.0f;
    [ExportGroup("Zoom")]
    [Export] public float Distance { get; set; } = 3.8f;
    [Export] public float MinDistance { get; set; } = 1.2f;
    [Export] public float MaxDistance { get; set; } = 8.0f;
    [Export] public float ZoomStep { get; set; } = 0.45f;
    [Export(PropertyHint.Range, "0,1,0.005")] public float ZoomLag { get; set; } = 0.12f;
    /// <summary>The far plane of the camera – everything farther is invisible.</summary>
    [Export] public float FarPlane { get; set; } = 32000.0f;
    [ExportGroup("Aim")]
    [Export] public float AimDistance { get; set; } = 1.35f;
    [Export] public float AimFovReduction { get; set; } = 14.0f;
    [Export(PropertyHint.Range, "0,0.5,0.005")] public float AimLag { get; set; } = 0.07f;
    [ExportGroup("Collision")]
    [Export(PropertyHint.Layers3DPhysics)] public uint CollisionMask { get; set; } = 4545u;
    [Export] public float ArmMargin { get; set; } = 0.25f;
    [ExportGroup("Mouse")]
    [Export] public bool CaptureMouseOnReady { get; set; } = true;
    private Quaternion _attitude = Quaternion.Identity;
    private Basis _freeAim = Basis.Identity;
    public bool InputEnabled { get; set; } = true;
    private Basis _viewTurn = Basis.Identity;
    private float _seaReach = float.MaxValue;
    private float _baseFov = 75.0f;
    [Export] public float RideDistance { get; set; } = 13.0f;
    [Export] public float RideHeight { get; set; } = 2.4f;
    [Export] public float RideFrameLift { get; set; } = 1.0f;
    [Export] public float ChaseLag { get; set; } = 0.35f;
    [Export(PropertyHint.Range, "0,1,0.05")] public float FirstPersonActionSteadiness { get; set; } = 0.6f;
    private ulong _actionEyeFrame = ulong.MaxValue;
    [Export(PropertyHint.Range, "0,0.2,0.005")] public float ArmSnapInLag { get; set; } = 0.035f;
    [Export(PropertyHint.Range, "0,1,0.01")] public float ArmReturnLag { get; set; } = 0.25f;
    private float _delayScale = 1.0f;
    private float _armFree = float.MaxValue;
    /// <summary>
    /// Action names are built once as static StringName values and reused, so input lookups don't
    /// convert a string on every query; each must match an action defined in the project's input
    /// map.
    /// </summary>
    private static readonly StringName ActionCameraZoomIn = "camera_zoom_in";
    private static readonly StringName ActionCameraZoomOut = "camera_zoom_out";
    private static readonly StringName ActionToggleCameraShoulder = "toggle_camera_shoulder";
    private static readonly StringName ActionToggleFirstPerson = "toggle_first_person";
    private static readonly StringName ActionToggleMouseCapture = "toggle_mouse_capture";
}
