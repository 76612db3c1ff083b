using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Equipment;

public partial class Flashlight : Node3D
{
    /// <summary>
    /// Beam reach in metres; the spot light's range and the fade distances below are sized against
    /// it.
    /// </summary>
    public const float Range = 45f;
    public const float ConeDegrees = 21f;
    public const float Energy = 7f;

    private SpotLight3D _beam;
    private OmniLight3D _spill;

    private bool _moving;

    public Vector3 Grip { get; private set; }

    public Vector3 Lens { get; private set; }

    /// <summary>
    /// Returns null when the item has no model path or the scene fails to load; callers must check.
    /// The lights start off.
    /// </summary>
    public static Flashlight Create(ItemDefinition item, bool castShadows)
    {
        if (item.ModelPath.Length == 0
            || ResourceLoader.Load<PackedScene>(item.ModelPath, null, ResourceLoader.CacheMode.Reuse) is not { } packed)
        {
            return null;
        }

        var flashlight = new Flashlight
        {
            Name = "OffHandFlashlight",
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On
        };

        // The grip is the Handle mesh's origin in model space, or the model's own pivot without one.
        Node3D model = packed.Instantiate<Node3D>();
        model.Name = "Model";
        flashlight.AddChild(model);

        // Grip is subtracted in Place, so the handle, not the model's pivot, lands on the hand
        // point.
        flashlight.Grip = model.FindChild("Handle", true, false) is Node3D handle
            ? handle.TransformOf(model).Origin
            : Vector3.Zero;

        // Lens = the top of the model's mesh bounds, in model space.
        float lens = 0;
        foreach (Node node in model.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
        {
            if (node is MeshInstance3D mesh)
            {
                // The body in the hand casts no shadow of its own.
                mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                Aabb bounds = mesh.GetAabb();
                Transform3D toModel = mesh.TransformOf(model);
                for (int corner = 0; corner < 8; corner++)
                {
                    // All eight box corners are checked because a rotated or scaled mesh can put
                    // its highest point at any of them.
                    lens = Mathf.Max(lens, (toModel * bounds.GetEndpoint(corner)).Y);
                }
            }
        }
        // Starts from zero, so a model lying wholly below its pivot still gets a lens at 0.01 m.
        // The extra centimetre keeps the beam's origin just outside the mesh.
        flashlight.Lens = new Vector3(0, lens + 0.01f, 0);

        // SpotLight3D's cone is its own -Z; the +90 X turn points it along the model's Y axis.
        flashlight._beam = new SpotLight3D
        {
            Name = "Beam",
            Position = flashlight.Lens,
            RotationDegrees = new Vector3(90, 0, 0),
            SpotRange = Range,
            SpotAngle = ConeDegrees,
            SpotAngleAttenuation = 0.9f,
            SpotAttenuation = 1.2f,
            LightEnergy = Energy,
            LightColor = new Color(1.0f, 0.96f, 0.88f),
            LightVolumetricFogEnergy = 0.6f,
            ShadowEnabled = castShadows,
            ShadowBias = 0.04f,
            DistanceFadeEnabled = true,
            DistanceFadeBegin = 90,
            DistanceFadeLength = 20
        };
        flashlight.AddChild(flashlight._beam);

        // A small unshadowed fill just past the lens, for what the hand holds.
        flashlight._spill = new OmniLight3D
        {
            Name = "Spill",
            Position = flashlight.Lens + new Vector3(0, 0.05f, 0),
            OmniRange = 1.2f,
            LightEnergy = 0.25f,
            LightColor = new Color(1.0f, 0.96f, 0.88f),
            ShadowEnabled = false
        };
        flashlight.AddChild(flashlight._spill);

        // Built dark; the caller decides when to light it.
        flashlight.SetLit(false);
        return flashlight;
    }

    public void SetLit(bool on)
    {
        // Null checks let this be called on a Flashlight that did not come from Create.
        if (_beam != null)
            _beam.Visible = on;
        if (_spill != null)
            _spill.Visible = on;
    }

    // Places the flashlight so its grip sits on the given point of the skeleton, facing along the
    // given direction. Reparents to the skeleton (deferred, once) when it is not already its child.
    public void Place(Skeleton3D skeleton, Vector3 grip, Vector3 forward)
    {
        Transform3D socket = skeleton.GlobalTransform;
        // The direction arrives in skeleton space and is turned into world space here.
        forward = (socket.Basis * forward).Normalized();

        // Right comes from world up; straight up or down falls back to world right.
        Vector3 right = Vector3.Up.Cross(forward);
        if (right.LengthSquared() < 1e-6f)
            right = Vector3.Right.Cross(forward);
        right = right.Normalized();
        // Columns are right, forward and up, so the model's Y axis (the beam's axis) is the aim
        // direction.
        Basis basis = new Basis(right, forward, right.Cross(forward).Normalized());
        // Shifts by the rotated grip so that point, not the origin, sits on the socket point.
        Transform3D desired = new Transform3D(basis, socket * grip - basis * Grip);

        if (GetParent() == skeleton)
        {
            // Already the skeleton's child: a plain local transform write.
            Transform = socket.AffineInverse() * desired;
        }
        else
        {
            GlobalTransform = desired;
            // Reparent is deferred, so until it runs each call writes GlobalTransform directly.
            // The flag keeps repeat calls from queueing it twice.
            if (!_moving)
            {
                _moving = true;
                CallDeferred(MethodName.Reparent, skeleton, false);
            }
        }
    }
}
