/*
 * Shows a fading, seat-shaped outline at one seat of a vehicle, using a sitting shape (cushion and
 * backrest) or a standing shape (floor pad and body ghost) according to the seat's Standing flag.
 * Show selects the vehicle and seat index and restarts the fade when either changes. Each frame,
 * _Process advances the fade and places the node at the vehicle's transform composed with the
 * seat's local transform.
 */
using Godot;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// A hover-highlight for the seat a crosshair is on. Pure feedback: it reads
/// Seat.Local, so it highlights the seat's own transform on the vehicle, never
/// a pose of its own.
/// </summary>
public sealed partial class SeatHighlight : Node3D
{
    private readonly ShaderMaterial _material;
    private readonly Node3D _sitting;
    private readonly Node3D _standing;
    private readonly ShaderMaterial _faint;
    private const string ShaderPath = "res://Assets/Shaders/Ui/SeatHighlight.gdshader";
    private Vehicle _vehicle;
    private bool _offered;
    private float _strength;
    /// <summary>
    /// -1 means no seat has been chosen yet; _vehicle is still null then, so _Process hides before
    /// the index is used.
    /// </summary>
    private int _seat = -1;

    public SeatHighlight()
    {
        Name = "SeatHighlight";
        TopLevel = true;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
        Visible = false;

        _material = new ShaderMaterial { Shader = GD.Load<Shader>(ShaderPath) };
        _material.RenderPriority = 20;

        _sitting = new Node3D { Name = "Sitting" };
        AddChild(_sitting);
        _sitting.AddChild(Slab(new(0.46f, 0.06f, 0.44f), new(0, -0.05f, 0.02f), 0));
        // The backrest sits behind the cushion and is tilted 10 degrees about the X axis through
        // Slab.
        _sitting.AddChild(Slab(new(0.46f, 0.52f, 0.06f), new(0, 0.24f, 0.25f), Mathf.DegToRad(10f)));

        _standing = new Node3D { Name = "Standing" };
        AddChild(_standing);
        _standing.AddChild(Slab(new(0.56f, 0.03f, 0.48f), new(0, 0.02f, 0), 0));

        // Standing seats also get a faint body-height ghost.
        var child = Slab(new(0.5f, 1.7f, 0.36f), new(0, 0.87f, 0), 0);
        _faint = (ShaderMaterial)_material.Duplicate();
        _faint.SetShaderParameter("face_alpha", 0.04f);
        _faint.SetShaderParameter("edge_alpha", 0.35f);
        _faint.SetShaderParameter("edge_width", 0.025f);
        // The ghost uses the duplicated faint material, so its lower alpha does not affect the
        // other slabs.
        child.MaterialOverride = _faint;
        _standing.AddChild(child);
    }

    public void Show(Vehicle vehicle, int seat)
    {
        var valid = vehicle != null && GodotObject.IsInstanceValid(vehicle) && seat >= 0 && seat < vehicle.Seats.Count;
        _offered = valid;
        // An invalid request only clears _offered and keeps the old seat, so the outline fades out
        // in place.
        if (!valid || vehicle == _vehicle && seat == _seat)
        {
            return;
        }

        // A different seat starts its fade from zero.
        _vehicle = vehicle;
        _seat = seat;
        _strength = 0f;
    }

    /// <summary>
    /// While set, the highlight stays hidden.
    /// </summary>
    public bool Suppressed { get; set; }

    public override void _Process(double delta)
    {
        if (Suppressed)
        {
            Visible = false;
            return;
        }

        _strength = Mathf.MoveToward(_strength, _offered ? 1f : 0f, (float)delta / (_offered ? 0.15f : 0.2f));
        // The count check guards against the seat list having fewer entries than when Show
        // accepted the index.
        if (_strength <= 0f || _vehicle == null || !GodotObject.IsInstanceValid(_vehicle) || _seat >= _vehicle.Seats.Count)
        {
            Visible = false;
            return;
        }

        var seat = _vehicle.Seats[_seat];
        // Following the interpolated transform when the vehicle uses physics interpolation keeps
        // the outline in step with the rendered vehicle between physics ticks.
        var parentTransform = _vehicle.IsPhysicsInterpolatedAndEnabled()
            ? _vehicle.GetGlobalTransformInterpolated()
            : _vehicle.GlobalTransform;
        GlobalTransform = parentTransform * seat.Local;
        _sitting.Visible = !seat.Standing;
        _standing.Visible = seat.Standing;
        _material.SetShaderParameter("strength", _strength);
        _faint.SetShaderParameter("strength", _strength);
        Visible = true;
    }

    /// <summary>
    /// Builds one shadowless box with the full outline material, placed at `at` and rotated by
    /// `tilt` radians about the X axis; callers override the material for the faint ghost.
    /// </summary>
    private MeshInstance3D Slab(Vector3 size, Vector3 at, float tilt) => new()
    {
        Mesh = new BoxMesh { Size = size },
        MaterialOverride = _material,
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        Transform = new(new(Vector3.Right, tilt), at),
    };
}
