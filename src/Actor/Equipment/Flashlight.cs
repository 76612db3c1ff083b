using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// A flashlight usable in the off-hand while aiming.
/// </summary>
public partial class Flashlight : Node3D
{
    /// <summary>
    /// The beam's reach - short enough to earn checking the corners.
    /// </summary>
    public const float Range = 45.0f;

    /// <summary>
    /// The cone's angle - a wide, forgiving beam.
    /// </summary>
    public const float ConeDegrees = 21.0f;

    /// <summary>Light output, in Godot's arbitrary units.</summary>
    public const float Energy = 7.0f;

    /// <summary>The grip's position in model space - set by Create from the model's "Handle" node.</summary>
    public Vector3 Grip { get; private set; }

    /// <summary>The LED's position in model space - where both beam and spill begin.</summary>
    public Vector3 Lens { get; private set; }

    /// <summary>The beam - a focused spot down the model's lens axis. Off until lit.</summary>
    private SpotLight3D _beam;

    /// <summary>A soft wide wash around the body.</summary>
    private OmniLight3D _spill;

    /// <summary>A deferred reparent onto the skeleton is pending.</summary>
    private bool _moving;


    /// <summary>
    /// Builds a flashlight for the off-hand. null when the item has no usable model yet.
    /// </summary>
    public static Flashlight Create(ItemDefinition item, bool castShadows)
    {
        // With no model path there is nothing to load, so no flashlight is built and the caller
        // gets null.
        if (item.ModelPath == "") return null;
        PackedScene scene = ResourceLoader.Load<PackedScene>(item.ModelPath);
        if (scene == null) return null;

        // Place sets the transform directly every call, so physics interpolation is off and the
        // body follows the hand without blending between ticks.
        Flashlight light = new Flashlight { Name = "OffHandFlashlight", PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off };
        Node3D model = scene.Instantiate<Node3D>();
        ItemSkin.Apply(model);
        model.Name = "Model";
        light.AddChild(model);

        // the grip from the model's "Handle" node; the lens at the body's furthest surface along its own +Y axis.
        // none of the model's meshes cast a shadow.
        Node3D handle = model.FindChild("Handle", true, false) as Node3D;
        // Without a "Handle" node, the grip falls back to the model's origin.
        light.Grip = handle != null ? handle.TransformOf(model).Origin : Vector3.Zero;
        // The lens starts at 0, so it never sits below the model's origin, even if every mesh lies
        // beneath it.
        float lens = 0.0f;
        foreach (Node descendant in model.FindChildren("*", nameof(MeshInstance3D)))
        {
            if (descendant is MeshInstance3D instance)
            {
                instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                Aabb box = instance.GetAabb();
                // The AABB is in the mesh's own space, so each corner goes through the chain up to
                // the model before its Y is read.
                Transform3D toModel = instance.TransformOf(model);

                for (int corner = 0; corner < 8; corner++)
                {
                    // For example, a box top at y 0.12 under a node offset +0.03 gives 0.15.
                    lens = (float)Mathf.Max(lens, (toModel * box.GetEndpoint(corner)).Y);
                }
            }
        }
        // The lens is nudged 1 cm past the highest surface so both lights start outside the body:
        // a top of 0.15 puts the lens at y 0.16.
        light.Lens = new Vector3(0, lens + 0.01f, 0);

        // the beam: a spot down the model's +Y axis, out of the lens. shadows are opt-in.
        light._beam = new SpotLight3D
        {
            Name = "Beam",
            Position = light.Lens,
            // a spot points down -Z; turned so the cone points along the model's +Y axis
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
            DistanceFadeBegin = Range * 2.0f,
            DistanceFadeLength = 20.0f,
        };
        light.AddChild(light._beam);

        // The spill sits 5 cm further along +Y than the beam and reaches only 1.2 m, lighting just
        // the area around the body.
        light._spill = new OmniLight3D
        {
            Name = "Spill",
            Position = light.Lens + new Vector3(0, 0.05f, 0),
            OmniRange = 1.2f,
            LightEnergy = 0.25f,
            LightColor = new Color(1.0f, 0.96f, 0.88f),
            ShadowEnabled = false,
        };
        light.AddChild(light._spill);

        // New lights are visible by default, so the flashlight starts dark.
        light.SetLit(false);
        return light;
    }

    /// <summary>
    /// On or off: the beam of light is the whole point of the item.
    /// </summary>
    public void SetLit(bool on)
    {
        // The null checks let SetLit run on a Flashlight that Create did not build.
        if (_beam != null) _beam.Visible = on;
        if (_spill != null) _spill.Visible = on;
    }

    /// <summary>
    /// Moves the whole body with the hand. Imperfect, but good enough.
    /// </summary>
    public void Place(Skeleton3D skeleton, Vector3 grip, Vector3 forward)
    {
        Transform3D skeletonTransform = skeleton.GlobalTransform;
        // Forward arrives in skeleton space and is turned into world space.
        forward = (skeletonTransform.Basis * forward).Normalized();

        Vector3 side = Vector3.Up.Cross(forward);
        // If forward is vertical, Up × forward vanishes, so Right is used to find a side axis.
        if (side.LengthSquared() < 1e-6f) side = Vector3.Right.Cross(forward);
        side = side.Normalized();
        // Columns X = side, Y = forward, Z = side × forward, so the model's +Y, where the lens and
        // beam lie, points along forward.
        Basis basis = new Basis(side, forward, side.Cross(forward).Normalized());

        // The origin is chosen so the model's Grip point lands on the hand: origin + basis * Grip
        // = skeleton * grip.
        Transform3D wanted = new Transform3D(basis, skeletonTransform * grip - basis * Grip);
        if (GetParent() == skeleton)
        {
            // Once under the skeleton, the same pose is stored as a transform local to it.
            Transform = skeletonTransform.AffineInverse() * wanted;
            return;
        }

        // Until the reparent runs, the pose is set in world space so it is right this frame.
        GlobalTransform = wanted;

        // The reparent is queued only once, however often Place runs before it happens.
        if (!_moving)
        {
            _moving = true;
            // With keepGlobalTransform false, the local transform carries over as it stands, and
            // the next Place call corrects it under the skeleton.
            CallDeferred(Node.MethodName.Reparent, skeleton, false);
        }
    }
}
