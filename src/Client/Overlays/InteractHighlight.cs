/*
 * Highlights the single door or furniture compartment the player can act on, fading a shader-drawn
 * box in and out over it. Show records which target is on offer, and only a change of target kind
 * or id resets the fade. Each frame, _Process moves the fade strength toward on or off and
 * re-checks that the held target still exists. It then places this top-level node on the target's
 * leaf or panel and sizes the boxes to match. Finally it pushes the strength into both materials.
 */
using Godot;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// The interact overlay: a client-local highlight on whatever the player may
/// act on right now. It outlines a door's leaf volume, or a compartment's
/// panel plus a faint tray box for sliding drawers.
///
/// When nothing is offered, the highlight fades out but keeps its target, so
/// it only restarts when a DIFFERENT target appears.
/// </summary>
public sealed partial class InteractHighlight : Node3D
{
    /// <summary>
    /// The kind is compared together with _activeId, so equal ids from different kinds still count
    /// as different targets.
    /// </summary>
    private enum TargetKind { None, BuiltDoor, SettlementDoor, Compartment }

    private const string ShaderPath = "res://Assets/Shaders/Ui/SeatHighlight.gdshader";

    private readonly ShaderMaterial _material;
    private readonly ShaderMaterial _faint;
    private readonly BoxMesh _primaryBox;
    private readonly BoxMesh _trayBox;
    private readonly MeshInstance3D _primaryMesh;
    private readonly MeshInstance3D _trayMesh;

    private TargetKind _activeKind;
    private long _activeId;
    private BuildPiece? _builtDoor;
    private SettlementDoor? _settlementDoor;
    private FurnitureCompartment? _compartment;
    private bool _offered;
    private float _strength;

    public InteractHighlight()
    {
        Name = "InteractHighlight";
        // Top-level, so the GlobalTransform copied from the target is not combined with any parent
        // transform.
        TopLevel = true;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        Visible = false;

        _material = new ShaderMaterial { Shader = GD.Load<Shader>(ShaderPath), RenderPriority = 20 };
        // A copy of the same shader with its own parameters, so the tray can be fainter without
        // changing the primary box.
        _faint = (ShaderMaterial)_material.Duplicate();
        _faint.SetShaderParameter("face_alpha", 0.04f);
        _faint.SetShaderParameter("edge_alpha", 0.35f);
        _faint.SetShaderParameter("edge_width", 0.025f);

        _primaryBox = new BoxMesh();
        _primaryMesh = new MeshInstance3D
        {
            Name = "Primary",
            Mesh = _primaryBox,
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_primaryMesh);

        _trayBox = new BoxMesh();
        _trayMesh = new MeshInstance3D
        {
            Name = "Tray",
            Mesh = _trayBox,
            MaterialOverride = _faint,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
        };
        AddChild(_trayMesh);
    }

    /// The current target; all null (or invalid) means nothing is offered.
    public void Show(BuildPiece? builtDoor, SettlementDoor? settlementDoor, FurnitureCompartment? compartment)
    {
        var kind = TargetKind.None;
        long id = 0;
        // Checked in priority order and the first valid one wins: a built piece that is not a door
        // is skipped, and a settlement door outranks a compartment.
        if (builtDoor is not null && GodotObject.IsInstanceValid(builtDoor) && builtDoor.IsDoor) { kind = TargetKind.BuiltDoor; id = builtDoor.PieceId; }
        else if (settlementDoor is not null && GodotObject.IsInstanceValid(settlementDoor)) { kind = TargetKind.SettlementDoor; id = settlementDoor.DoorId; }
        else if (compartment is not null && GodotObject.IsInstanceValid(compartment)) { kind = TargetKind.Compartment; id = compartment.CompartmentId; }
        bool on = kind != TargetKind.None;
        _offered = on;
        // When nothing is offered, the held target is kept so the fade-out still draws on it.
        // Re-offering the same target leaves the strength alone, so it does not flicker back to
        // zero.
        if (!on || (kind == _activeKind && id == _activeId)) return;
        _activeKind = kind; _activeId = id;
        _builtDoor = builtDoor; _settlementDoor = settlementDoor; _compartment = compartment;
        // A new target always fades in from zero.
        _strength = 0f;
    }

    /// While set, the overlay stays hidden.
    public bool Suppressed { get; set; }

    public override void _Process(double delta)
    {
        if (Suppressed)
        {
            Visible = false;
            return;
        }
        // It fades in over 0.15 s and out over 0.2 s. At 60 fps, a step is 0.111 going up (nine
        // frames to full) and 0.083 going down (twelve frames to gone).
        _strength = Mathf.MoveToward(_strength, _offered ? 1f : 0f, (float)delta / (_offered ? 0.15f : 0.2f));
        // Suppression above leaves _strength untouched, so the fade resumes from where it was once
        // Suppressed is cleared.
        if (_strength <= 0f)
        {
            Visible = false;
            return;
        }

        switch (_activeKind)
        {
            case TargetKind.BuiltDoor:
                // If the target was freed or is no longer a door, the node hides but keeps its
                // state.
                if (_builtDoor is null || !GodotObject.IsInstanceValid(_builtDoor) || !_builtDoor.IsDoor) { Visible = false; return; }
                GlobalTransform = _builtDoor.LeafGlobalTransform;
                _primaryBox.Size = _builtDoor.LeafSize;
                _trayMesh.Visible = false;
                break;

            case TargetKind.SettlementDoor:
                if (_settlementDoor is null || !GodotObject.IsInstanceValid(_settlementDoor)) { Visible = false; return; }
                GlobalTransform = _settlementDoor.LeafGlobalTransform;
                _primaryBox.Size = _settlementDoor.LeafSize;
                _trayMesh.Visible = false;
                break;

            case TargetKind.Compartment:
                if (_compartment is null || !GodotObject.IsInstanceValid(_compartment)) { Visible = false; return; }
                GlobalTransform = _compartment.PanelGlobalTransform;
                _primaryBox.Size = _compartment.PanelSize3D;
                if (_compartment.Motion == CompartmentMotion.Drawer)
                {
                    // The drawer's tray: a faint box reaching back behind the panel.
                    float trayDepth = _compartment.Depth * 0.8f;
                    // For example, a 0.5 × 0.3 panel that is 0.4 deep gives a 0.44 × 0.225 × 0.32
                    // tray. The minimums keep tiny panels from producing a vanishing tray.
                    float w = (float)Mathf.Max(0.1f, _compartment.PanelSize.X - 0.06f);
                    float h = (float)Mathf.Max(0.08f, _compartment.PanelSize.Y * 0.75f);
                    _trayBox.Size = new Vector3(w, h, trayDepth);
                    // BoxMesh is centred on its origin, so shifting it by half its depth along −Z
                    // makes the tray start at the panel and extend behind it.
                    _trayMesh.Transform = new Transform3D(Basis.Identity, new Vector3(0f, 0f, -trayDepth * 0.5f));
                    _trayMesh.Visible = true;
                }
                else
                {
                    _trayMesh.Visible = false;
                }
                break;

            // Reached only before any target has ever been shown.
            default:
                Visible = false;
                return;
        }

        // Both materials get the same strength, so the tray fades together with the panel.
        _material.SetShaderParameter("strength", _strength);
        _faint.SetShaderParameter("strength", _strength);
        Visible = true;
    }
}
