/*
 * Outlines whichever door or furniture compartment is currently offered for interaction, and fades
 * the outline in and out. Callers pass candidates to Show, which picks one by priority and
 * restarts the fade only when the chosen target changes. _Process then runs every frame: it moves
 * the fade toward on or off, snaps the node to the target's leaf or panel transform, and feeds the
 * fade level to both materials. Show and _Process share state only through the active-target and
 * fade fields.
 */
using Godot;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// The hover-highlight that SeatHighlight gives vehicle seats, drawn with the same
/// shader, for doors and furniture compartments. Doors outline their leaf.
/// Compartments outline their panel, and drawers also project a faint ghost of
/// the tray out front.
/// </summary>
public sealed partial class InteractHighlight : Node3D
{
    private readonly ShaderMaterial _material;
    private readonly ShaderMaterial _faint;
    private readonly BoxMesh _primaryBox;
    private readonly BoxMesh _trayBox;
    private readonly MeshInstance3D _primaryMesh;
    private readonly MeshInstance3D _trayMesh;
    private const string ShaderPath = "res://Assets/Shaders/Ui/SeatHighlight.gdshader";
    /// <summary>
    /// Show compares kind and id together, so a door and a compartment that happen to share an id
    /// such as 7 still count as different targets.
    /// </summary>
    private TargetKind _activeKind = TargetKind.None;
    private long _activeId;
    /// <summary>
    /// All three candidates are kept as passed, but _Process reads only the one that matches
    /// _activeKind.
    /// </summary>
    private BuildPiece _builtDoor;
    private SettlementDoor _settlementDoor;
    private FurnitureCompartment _compartment;
    /// <summary>
    /// _offered says whether the latest Show found any target; _strength is the fade level, from 0
    /// to 1.
    /// </summary>
    private bool _offered;
    private float _strength;

    public InteractHighlight()
    {
        Name = "InteractHighlight";
        // TopLevel detaches the node from its parent's transform, so _Process can set
        // GlobalTransform straight from the target.
        TopLevel = true;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
        Visible = false;
        _material = new ShaderMaterial { Shader = GD.Load<Shader>(ShaderPath) };
        _material.RenderPriority = 20;
        // The duplicate gives the tray its own parameter set, so the alpha overrides below leave
        // the primary outline unchanged; strength must therefore be set on both materials every
        // frame.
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

    public void Show(BuildPiece builtDoor, SettlementDoor settlementDoor, FurnitureCompartment compartment)
    {
        var builtValid = builtDoor != null && GodotObject.IsInstanceValid(builtDoor) && builtDoor.IsDoor;
        var settlementValid = settlementDoor != null && GodotObject.IsInstanceValid(settlementDoor);
        var compartmentValid = compartment != null && GodotObject.IsInstanceValid(compartment);
        // Build pieces win over settlement doors, and both over compartments.
        var kind = builtValid ? TargetKind.BuiltDoor : settlementValid ? TargetKind.SettlementDoor : compartmentValid ? TargetKind.Compartment : TargetKind.None;
        var id = builtValid ? builtDoor.PieceId : settlementValid ? settlementDoor.DoorId : compartmentValid ? compartment.CompartmentId : 0;
        _offered = kind != TargetKind.None;
        // When nothing is offered, the old target fields stay, so _Process keeps placing the
        // outline on the last target while it fades out. Offering the same target every frame
        // keeps the fade climbing instead of restarting it.
        if (!_offered || kind == _activeKind && id == _activeId)
        {
            return;
        }

        _activeKind = kind;
        _activeId = id;
        _builtDoor = builtDoor;
        _settlementDoor = settlementDoor;
        _compartment = compartment;
        // A new target restarts the fade from zero.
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

        // The step is delta divided by the full duration: 0.15 s to rise to 1 and 0.2 s to fall to
        // 0. At a delta of 0.016 that is about 0.107 per frame in and 0.08 out.
        _strength = Mathf.MoveToward(_strength, _offered ? 1f : 0f, (float)delta / (_offered ? 0.15f : 0.2f));
        if (_strength <= 0f)
        {
            Visible = false;
            return;
        }

        switch (_activeKind)
        {
            case TargetKind.BuiltDoor:
                // A target freed since Show, or no longer a door, hides the outline but leaves
                // _strength as it is.
                if (_builtDoor == null || !GodotObject.IsInstanceValid(_builtDoor) || !_builtDoor.IsDoor)
                {
                    Visible = false;
                    return;
                }

                GlobalTransform = _builtDoor.LeafGlobalTransform;
                _primaryBox.Size = _builtDoor.LeafSize;
                _trayMesh.Visible = false;
                break;
            case TargetKind.SettlementDoor:
                if (_settlementDoor == null || !GodotObject.IsInstanceValid(_settlementDoor))
                {
                    Visible = false;
                    return;
                }

                GlobalTransform = _settlementDoor.LeafGlobalTransform;
                _primaryBox.Size = _settlementDoor.LeafSize;
                _trayMesh.Visible = false;
                break;
            case TargetKind.Compartment:
                if (_compartment == null || !GodotObject.IsInstanceValid(_compartment))
                {
                    Visible = false;
                    return;
                }

                GlobalTransform = _compartment.PanelGlobalTransform;
                _primaryBox.Size = _compartment.PanelSize3D;
                if (_compartment.Motion == CompartmentMotion.Drawer)
                {
                    // The tray is 80% of the compartment depth and is centred at half that depth
                    // on local -Z, so it spans from the panel plane out to the tray's full length.
                    // With Depth 0.5 it is 0.4 deep and centred at z -0.2. Its width and height
                    // shrink from the panel but never go below 0.1 and 0.08.
                    var depth = _compartment.Depth * 0.8f;
                    _trayBox.Size = new(Mathf.Max(0.1f, _compartment.PanelSize.X - 0.06f), Mathf.Max(0.08f, _compartment.PanelSize.Y * 0.75f), depth);
                    _trayMesh.Transform = new(
                        Basis.Identity,
                        new(0f, 0f, -depth * 0.5f));
                    _trayMesh.Visible = true;
                }
                else
                {
                    _trayMesh.Visible = false;
                }

                break;
            // This case is reached with None, before any target has been shown.
            default:
                Visible = false;
                return;
        }

        _material.SetShaderParameter("strength", _strength);
        _faint.SetShaderParameter("strength", _strength);
        Visible = true;
    }

    private enum TargetKind : int
    {
        None = 0,
        BuiltDoor = 1,
        SettlementDoor = 2,
        Compartment = 3,
    }
}
