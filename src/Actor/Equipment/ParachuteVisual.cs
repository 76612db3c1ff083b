/*
 * Builds a procedural parachute rig (harness, toggle handles, a seven-cell canopy with brake
 * flaps, slider, risers and lines) and animates it from flight state, with a generated wind sound.
 * The meshes are built once in _Ready, and the node stays hidden until inflation rises. Each tick
 * the caller pushes state through UpdateState. StepVisual then runs from _Process, or from
 * UpdateState when headless: it eases the visible scale toward the target inflation, places the
 * node at a shoulder pivot found from the bound model, orients the harness and canopy, and
 * reshapes the canopy, slider, flaps, toggles and brake lines. ToggleTargets gives the same toggle
 * positions in world space for hand IK.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>Procedural parachute: harness, toggles, canopy with brake flaps, lines and wind audio.</summary>
public sealed partial class ParachuteVisual : Node3D
{
    /// <summary>Fallback height of the shoulder pivot above the model origin.</summary>
    public const float ShoulderPivotHeight = 1.44f;
    /// <summary>
    /// Stays -1 when no skeleton or no "Neck" bone was found, which sends ComputeDrawnShoulderPivot
    /// to its fallbacks.
    /// </summary>
    private int _neckBone = -1;
    /// <summary>
    /// Toggle positions are harness-local. ComputeToggleLocalPositions blends each side from rest
    /// toward full pull, then toward the front-riser grip.
    /// </summary>
    private static readonly Vector3 LeftToggleRest = new(-0.28f, 0.34f, -0.14f);
    private static readonly Vector3 RightToggleRest = new(0.28f, 0.34f, -0.14f);
    private static readonly Vector3 LeftToggleFullPull = new(-0.26f, -0.14f, -0.22f);
    private static readonly Vector3 RightToggleFullPull = new(0.26f, -0.14f, -0.22f);
    private static readonly Vector3 LeftFrontRiserGrip = new(-0.24f, 0.26f, -0.20f);
    private static readonly Vector3 RightFrontRiserGrip = new(0.24f, 0.26f, -0.20f);
    /// <summary>
    /// Guide rings are in unscaled canopy space. The x of each ring is 0.15 times the ±1.736 span
    /// position that UpdateBrakeLines uses for the flap attach points. Both are multiplied by the
    /// canopy scale before rotation.
    /// </summary>
    private static readonly Vector3 LeftGuideRing = new(-1.736f * 0.15f, 0.5703999996185303f, 0.04f);
    private static readonly Vector3 RightGuideRing = new(1.736f * 0.15f, 0.5703999996185303f, 0.04f);
    /// <summary>
    /// cellWidth is CanopySpan / CellCount, about 0.886. The builders use a literal -3.1 as the
    /// left edge, which is half of CanopySpan but is not derived from it, so the cells span
    /// -3.1..3.1 only while the two agree.
    /// </summary>
    private const int CellCount = 7;
    private const float CanopySpan = 6.2f;
    private const float CanopyChord = 2.55f;
    private const float CanopyThickness = 0.44f;
    /// <summary>
    /// ArchY drops the canopy by this much at the tips, and by nothing at the centre.
    /// </summary>
    private const float ArchHeight = 0.68f;
    /// <summary>
    /// Height of the canopy skin base above the shoulder pivot. It is added to every canopy, flap
    /// and line vertex.
    /// </summary>
    private const float CanopyAboveShoulders = 3.85f;
    /// <summary>
    /// Shared by the strap x positions, the guide-ring meshes and the riser bottoms, so that they
    /// line up.
    /// </summary>
    private const float RiserHalfWidth = 0.21f;
    private const float RiserLength = 0.62f;

    private Node3D? _drawnModel;
    private Skeleton3D? _skeleton;
    private Node3D? _harnessNode;
    private Node3D? _canopyPivot;
    private Node3D? _canopyNode;
    private Node3D? _sliderNode;
    private Node3D? _leftBrakePivot;
    private Node3D? _rightBrakePivot;
    private MeshInstance3D? _leftToggleMesh;
    private MeshInstance3D? _rightToggleMesh;
    private ImmediateMesh? _brakeLineMesh;
    private ParachuteWindAudio? _audio;
    /// <summary>
    /// Accumulates step time and serves only as the phase for the canopy flutter sines.
    /// </summary>
    private float _clock;
    private float _canopyYaw;
    private float _bankRad;
    private float _pitchRad;
    private float _bodyBankRad;
    private float _bodyPitchRad;
    private float _leftPull;
    private float _rightPull;
    private float _frontRiser;
    /// <summary>
    /// Eased toward _targetInflation at a fixed rate. Values in 0..1 drive canopy scale, slider
    /// travel, line drawing and audio level.
    /// </summary>
    private float _visibleScale;
    private float _targetInflation;
    private float _airspeed;
    private bool _active;

    /// <summary>Binds the drawn model whose skeleton's neck bone anchors the parachute.</summary>
    public void BindDrawnModel(Node3D model)
    {
        _drawnModel = model;
        // Searches all descendants for nodes of type Skeleton3D and takes the first one. A null
        // model leaves both the skeleton and the bone index empty.
        _skeleton = model?.FindChildren("*", "Skeleton3D", true, false).OfType<Skeleton3D>().FirstOrDefault();
        // FindBone returns -1 for a missing bone, and a missing skeleton also yields -1.
        _neckBone = _skeleton?.FindBone("Neck") ?? -1;
    }

    public override void _Ready()
    {
        // TopLevel detaches this node from its parent's transform. StepVisual sets GlobalPosition
        // and GlobalBasis itself on each step.
        TopLevel = true;
        // The pivot is recomputed every frame from the model, so the position is used exactly as
        // set, without physics interpolation.
        PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off;
        // Draw after animation/IK bone poses are final.
        ProcessPriority = 20;
        // All later steps dereference the nodes built here with !, so this must run before any
        // StepVisual.
        BuildGeometry();
        // Headless runs get no audio child. Every _audio?. call then does nothing.
        if (!App.LaunchOptions.Headless)
        {
            _audio = new ParachuteWindAudio { Name = "ParachuteAudio", Position = new Vector3(0, 3f, 0) };
            AddChild(_audio);
        }
        Visible = false;
    }

    public void UpdateState(bool active, float canopyYaw, float inflation, float bankRad, float pitchRad, float bodyBankRad, float bodyPitchRad, float leftToggle, float rightToggle, float frontRiser, float airspeed, float dt)
    {
        _active = active;
        _canopyYaw = canopyYaw;
        // While active, inflation is clamped to at least 0.05, so the canopy never quite vanishes.
        // For example, an inflation of 0 gives a target of 0.05, which stays above the 0.01 hide
        // threshold. When inactive the target is 0, so the canopy shrinks and hides.
        _targetInflation = active ? Mathf.Clamp(inflation, 0.05f, 1f) : 0f;
        _bankRad = bankRad;
        _pitchRad = pitchRad;
        _bodyBankRad = bodyBankRad;
        _bodyPitchRad = bodyPitchRad;
        // Toggle and front-riser inputs are kept in 0..1 because they feed Lerp and the flap angle
        // directly.
        _leftPull = Mathf.Clamp(leftToggle, 0f, 1f);
        _rightPull = Mathf.Clamp(rightToggle, 0f, 1f);
        _frontRiser = Mathf.Clamp(frontRiser, 0f, 1f);
        _airspeed = airspeed;
        // In headless runs the visual is also advanced here, using the caller's dt.
        if (App.LaunchOptions.Headless) StepVisual(dt);
    }

    public override void _Process(double delta) => StepVisual((float)delta);

    private void StepVisual(float dt)
    {
        _clock += dt;
        // Inflating is a little faster than collapsing. At 8 per second a full open takes 0.125 s,
        // and at 6.5 per second a full collapse takes about 0.154 s.
        var inflateRate = _active ? 8f : 6.5f;
        _visibleScale = Mathf.MoveToward(_visibleScale, _targetInflation, dt * inflateRate);
        // Once nearly collapsed, the node is hidden, the audio is silenced and all mesh updates
        // are skipped.
        if (_visibleScale <= 0.01f)
        {
            Visible = false;
            _audio?.Drive(0f, 0f, false);
            return;
        }

        Visible = true;
        // The pivot is computed before GlobalPosition is overwritten, because its last fallback
        // returns the current GlobalPosition.
        var upperBodyPivot = ComputeDrawnShoulderPivot();

        GlobalPosition = upperBodyPivot;
        // With an identity basis, the harness and canopy bases set below act as world orientations
        // around the pivot.
        GlobalBasis = Basis.Identity;
        var bodyBasis = ComputeBodyBasis();
        _harnessNode!.Basis = bodyBasis;
        // The vector is pitched about local right first, then banked about forward, then yawed.
        // The harness uses the same yaw with the body's own bank and pitch, so the pilot can swing
        // relative to the canopy.
        var canopyBasis = new Basis(Vector3.Up, _canopyYaw)
            * new Basis(Vector3.Forward, _bankRad)
            * new Basis(Vector3.Right, _pitchRad);
        _canopyPivot!.Basis = canopyBasis;

        // Subtle canopy micro-motion only while it is actually inflated.
        var microFlutter = _active ? Mathf.Sin(_clock * 4.0f) * 0.010f : 0f;
        // The fast shimmer affects only depth, while the slower flutter widens the span and
        // slightly shortens the depth in opposite phase.
        var shimmer = _active ? Mathf.Sin(_clock * 14.5f) * 0.006f : 0f;
        // Height reaches full size by 55% inflation, while span and depth only start growing at
        // 18%. For example, at 0.3 the Y scale is about 0.57 and the XZ smoothstep is about 0.058,
        // so the X scale is held at the 0.06 floor. The floors keep the mesh from collapsing to
        // zero.
        var inflateScaleY = Mathf.SmoothStep(0, 0.55f, _visibleScale);
        var inflateScaleXZ = Mathf.SmoothStep(0.18f, 1f, _visibleScale);
        _canopyNode!.Scale = new Vector3(
            Mathf.Max(0.06f, inflateScaleXZ * (1f + microFlutter)),
            Mathf.Max(0.08f, inflateScaleY),
            Mathf.Max(0.08f, inflateScaleXZ * (1f - microFlutter * 0.5f + shimmer)));

        // The slider is a child of the scaled canopy node, so this height is also multiplied by
        // the canopy Y scale. It sits high while the canopy is packed and slides down to 0.70
        // between 25% and full inflation, narrowing from 1.6 to 1.0 wide.
        var sliderY = Mathf.Lerp(3.5f, 0.70f, Mathf.SmoothStep(0.25f, 1f, _visibleScale));
        _sliderNode!.Position = new Vector3(0, sliderY, 0);
        var sliderSpread = Mathf.Lerp(1.6f, 1.0f, _visibleScale);
        _sliderNode.Scale = new Vector3(sliderSpread, 1, 1);

        // The flaps use the same angle function as UpdateBrakeLines, so the line ends follow the
        // flap tips.
        _leftBrakePivot!.Rotation = new Vector3(ComputeBrakeFlapPitchRad(_leftPull), 0, 0);
        _rightBrakePivot!.Rotation = new Vector3(ComputeBrakeFlapPitchRad(_rightPull), 0, 0);

        ComputeToggleLocalPositions(out var leftTogglePos, out var rightTogglePos);
        _leftToggleMesh!.Position = leftTogglePos;
        _rightToggleMesh!.Position = rightTogglePos;

        // The brake lines are rebuilt after the toggles move, so their lower ends match the toggle
        // meshes in this same step.
        UpdateBrakeLines(leftTogglePos, rightTogglePos, bodyBasis, canopyBasis);

        // Audio level follows airspeed only in proportion to how open the canopy is. The flutter
        // brake input is the average of the two toggles.
        var rearPull = (_leftPull + _rightPull) * 0.5f;
        _audio?.Drive(_airspeed * _visibleScale, rearPull, _active);
    }

    /// <summary>Flap pitch angle (radians) for one toggle pull; 48° at full pull.</summary>
    public static float ComputeBrakeFlapPitchRad(float pull) =>
        Mathf.DegToRad(48f * Mathf.Clamp(pull, 0f, 1f));

    /// <summary>
    /// Harness-local toggle handles: each slides from rest to full pull with its own pull, and the
    /// front-riser input draws both hands toward the riser grips.
    /// </summary>
    private void ComputeToggleLocalPositions(out Vector3 left, out Vector3 right)
    {
        // The front-riser blend is applied last. At frontRiser 1 the toggle pull no longer
        // matters. For example, leftPull 1 with frontRiser 0.5 gives (-0.25, 0.06, -0.21).
        left = LeftToggleRest.Lerp(LeftToggleFullPull, _leftPull).Lerp(LeftFrontRiserGrip, _frontRiser);
        right = RightToggleRest.Lerp(RightToggleFullPull, _rightPull).Lerp(RightFrontRiserGrip, _frontRiser);
    }

    /// <summary>
    /// The same basis orients the harness in StepVisual and the IK targets in ToggleTargets, so the
    /// hands meet the drawn toggles.
    /// </summary>
    private Basis ComputeBodyBasis() => new Basis(Vector3.Up, _canopyYaw)
        * new Basis(Vector3.Forward, _bodyBankRad)
        * new Basis(Vector3.Right, _bodyPitchRad);

    /// <summary>
    /// Recomputed on every read, and it may rebind the skeleton as a side effect.
    /// </summary>
    internal Vector3 ShoulderPivotWorld => ComputeDrawnShoulderPivot();

    private Vector3 ComputeDrawnShoulderPivot()
    {
        // If the cached skeleton is gone but the model is still alive, the skeleton and neck bone
        // are looked up again.
        if (_skeleton is null || !GodotObject.IsInstanceValid(_skeleton))
            if (_drawnModel is not null && GodotObject.IsInstanceValid(_drawnModel)) BindDrawnModel(_drawnModel);

        // The bone's global pose is skeleton-relative, so it is mapped through the skeleton's
        // world transform.
        if (_neckBone >= 0 && _skeleton is not null && GodotObject.IsInstanceValid(_skeleton))
            return _skeleton.GlobalTransform * _skeleton.GetBoneGlobalPose(_neckBone).Origin;

        // The offset goes through the model's full transform, so it follows the model's rotation
        // and scale.
        if (_drawnModel is not null && GodotObject.IsInstanceValid(_drawnModel)) return _drawnModel.GlobalTransform * new Vector3(0, ShoulderPivotHeight, 0);

        // On this path the offset is added in world up, without rotation. The interpolated parent
        // transform is used when the parent interpolates.
        if (GetParent() is Node3D p && GodotObject.IsInstanceValid(p))
            return (p.IsPhysicsInterpolatedAndEnabled() ? p.GetGlobalTransformInterpolated() : p.GlobalTransform).Origin + new Vector3(0, ShoulderPivotHeight, 0);
        // As a last resort the node keeps its current position.
        return GlobalPosition;
    }

    private void UpdateBrakeLines(Vector3 leftToggleInHarness, Vector3 rightToggleInHarness, Basis bodyBasis, Basis canopyBasis)
    {
        // Surfaces are cleared on every call, so below 25% inflation no lines are drawn at all.
        _brakeLineMesh!.ClearSurfaces();
        if (_visibleScale < 0.25f) return;

        // Anchor lines at toggles that live in pack-space; guide rings belong to the rigid canopy.
        var pl = bodyBasis * leftToggleInHarness;
        var pr = bodyBasis * rightToggleInHarness;
        var scale = _canopyNode!.Scale;
        var rl = canopyBasis * (LeftGuideRing * scale);
        var rr = canopyBasis * (RightGuideRing * scale);

        // These must equal the constants in BuildCanopyAndLines, or the line ends will leave the
        // flap trailing edges.
        const float hingeZ = 1.0200001f;
        const float flapLen = 0.38250002f;
        var flapPitchLeft = ComputeBrakeFlapPitchRad(_leftPull);
        var flapPitchRight = ComputeBrakeFlapPitchRad(_rightPull);

        // Each flap tip starts at the hinge on the arch and is rotated about X by the flap pitch,
        // giving an offset of (0, -sin·len, cos·len). At a full 48° the tip drops by about 0.284
        // and reaches back about 0.256 from the hinge.
        var attractL = new Vector3(-1.736f, CanopyAboveShoulders + ArchY(-1.736f), hingeZ);
        attractL += new Vector3(0, -Mathf.Sin(flapPitchLeft) * flapLen, Mathf.Cos(flapPitchLeft) * flapLen);
        var attractR = new Vector3(1.736f, CanopyAboveShoulders + ArchY(1.736f), hingeZ);
        attractR += new Vector3(0, -Mathf.Sin(flapPitchRight) * flapLen, Mathf.Cos(flapPitchRight) * flapLen);

        var ra_l = canopyBasis * (attractL * scale);
        var ra_r = canopyBasis * (attractR * scale);

        // A Lines surface takes vertex pairs, so each side draws two segments: toggle to ring,
        // then ring to flap tip.
        _brakeLineMesh.SurfaceBegin(Mesh.PrimitiveType.Lines);
        _brakeLineMesh.SurfaceAddVertex(pl);
        _brakeLineMesh.SurfaceAddVertex(rl);
        _brakeLineMesh.SurfaceAddVertex(rl);
        _brakeLineMesh.SurfaceAddVertex(ra_l);

        _brakeLineMesh.SurfaceAddVertex(pr);
        _brakeLineMesh.SurfaceAddVertex(rr);
        _brakeLineMesh.SurfaceAddVertex(rr);
        _brakeLineMesh.SurfaceAddVertex(ra_r);
        _brakeLineMesh.SurfaceEnd();
    }

    /// <summary>World-space grip targets for the toggle handles, for hand IK.</summary>
    public bool ToggleTargets(out Vector3 leftWorld, out Vector3 rightWorld)
    {
        // Returns false with zero vectors while inactive or hidden, so IK can skip the hands.
        // Visible reflects the most recent StepVisual.
        if (!_active || !Visible)
        {
            leftWorld = rightWorld = Vector3.Zero;
            return false;
        }
        var shoulders = ComputeDrawnShoulderPivot();
        var body = ComputeBodyBasis();
        ComputeToggleLocalPositions(out var l, out var r);
        // The harness-local positions are rotated by the body basis and offset from the world
        // shoulder pivot, which is the same placement StepVisual gives the toggle meshes.
        leftWorld = shoulders + body * l;
        rightWorld = shoulders + body * r;
        return true;
    }

    // ---------- mesh construction ----------

    private void BuildGeometry()
    {
        // Both roots sit at the node origin, so only their Basis changes in StepVisual.
        _harnessNode = new Node3D { Name = "Harness" };
        AddChild(_harnessNode);

        _canopyPivot = new Node3D { Name = "CanopyPivot" };
        AddChild(_canopyPivot);

        // Must run after the two roots exist, since each builder adds its meshes under one of
        // them.
        BuildHarnessAndToggles();
        BuildCanopyAndLines();

        // Painted brake lines (only clear/rebuild surface in process, no nested meshes).
        _brakeLineMesh = new ImmediateMesh();
        var brakeLinesMeshInstance = new MeshInstance3D
        {
            Name = "BrakeLines",
            Mesh = _brakeLineMesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // Unshaded, so the thin lines keep the same colour in any light.
        brakeLinesMeshInstance.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.86f, 0.72f, 0.16f, 1f),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        AddChild(brakeLinesMeshInstance);
    }

    private void BuildHarnessAndToggles()
    {
        var packMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.16f, 0.18f, 0.15f, 1f),
            Roughness = 0.86f,
        };
        var strapMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.11f, 0.12f, 0.11f, 1f),
            Roughness = 0.88f,
        };
        var ringMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.68f, 0.70f, 0.72f, 1f),
            Metallic = 0.82f,
            Roughness = 0.3f,
        };
        var toggleMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.96f, 0.76f, 0.14f, 1f),
            Roughness = 0.42f,
        };

        // Small pilot pack tucked between the shoulders, just under the neck.
        _harnessNode!.AddChild(new MeshInstance3D
        {
            Name = "HarnessPack",
            Mesh = new BoxMesh { Size = new Vector3(0.30f, 0.44f, 0.11f) },
            MaterialOverride = packMat,
            Position = new Vector3(0, -0.22f, 0.18f),
        });

        // Leg-loop, shoulder and chest harness straps for the classic "hanging in a chair" look.
        var st = new SurfaceTool();
        // All the straps go into one SurfaceTool and become one mesh.
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Leg-loop straps (one long loop passing under each thigh in spirit, here simplified to a U per leg).
        foreach (var side in new[] { -1f, 1f })
        {
            var shoulderX = side * RiserHalfWidth;
            AddStrap(st,
                // Leg loop: runs from the pack base down past the thigh and back up to the belt.
                new Vector3(shoulderX * 0.65f, -0.04f, 0.14f),
                new Vector3(shoulderX, 0.03f, 0.02f),
                0.026f);
            AddStrap(st,
                new Vector3(shoulderX, 0.03f, 0.02f),
                new Vector3(shoulderX * 0.92f, -0.18f, -0.13f),
                0.026f);
            AddStrap(st,
                new Vector3(shoulderX * 0.92f, -0.18f, -0.13f),
                new Vector3(shoulderX * 0.95f, -0.52f, -0.10f),
                0.024f);
            AddStrap(st,
                new Vector3(shoulderX * 0.95f, -0.44f, -0.09f),
                new Vector3(shoulderX * 0.65f, -0.40f, 0.14f),
                0.020f);

        }
        // Chest strap across the front.
        AddStrap(st,
            new Vector3(-RiserHalfWidth * 0.92f, -0.19f, -0.14f),
            new Vector3(RiserHalfWidth * 0.92f, -0.19f, -0.14f),
            0.020f);
        AddSurfaceMesh(_harnessNode, "HarnessStraps", st, strapMat);

        _harnessNode.AddChild(new MeshInstance3D
        {
            Name = "ChestBuckle",
            Mesh = new BoxMesh { Size = new Vector3(0.07f, 0.045f, 0.022f) },
            MaterialOverride = ringMat,
            Position = new Vector3(0, -0.19f, -0.15f),
        });

        // Hand toggles live on the shoulder straps, just below/forward of the hands.
        foreach (var side in new[] { -1f, 1f })
        {
            // The rings sit at the riser-bottom x. The π/2 rotation about X lays the cylinder's
            // axis along Z.
            _harnessNode.AddChild(new MeshInstance3D
            {
                Name = side < 0 ? "Ring_L" : "Ring_R",
                Mesh = new CylinderMesh { TopRadius = 0.026f, BottomRadius = 0.026f, Height = 0.018f, RadialSegments = 10 },
                MaterialOverride = ringMat,
                Position = new Vector3(side * RiserHalfWidth, 0.04f, -0.01f),
                Rotation = new Vector3(Mathf.Pi / 2, 0, 0),
            });
        }

        // Both toggles share one mesh resource. The rotation about Z lays each handle along X.
        // They start at rest, and StepVisual repositions them.
        var toggleMesh = new CylinderMesh { TopRadius = 0.018f, BottomRadius = 0.018f, Height = 0.115f, RadialSegments = 10 };
        _leftToggleMesh = new MeshInstance3D
        {
            Name = "Toggle_L",
            Mesh = toggleMesh,
            MaterialOverride = toggleMat,
            Rotation = new Vector3(0, 0, Mathf.Pi / 2),
            Position = LeftToggleRest,
        };
        _rightToggleMesh = new MeshInstance3D
        {
            Name = "Toggle_R",
            Mesh = toggleMesh,
            MaterialOverride = toggleMat,
            Rotation = new Vector3(0, 0, Mathf.Pi / 2),
            Position = RightToggleRest,
        };
        _harnessNode.AddChild(_leftToggleMesh);
        _harnessNode.AddChild(_rightToggleMesh);
    }

    private void BuildCanopyAndLines()
    {
        _canopyNode = new Node3D { Name = "Canopy" };
        _canopyPivot!.AddChild(_canopyNode);

        // Canopy materials disable culling, so the single-layer skins and walls are visible from
        // either side.
        var olive = MakeCanopyMat(new Color(0.24f, 0.30f, 0.25f, 1f));
        var slate = MakeCanopyMat(new Color(0.19f, 0.24f, 0.28f, 1f));
        var scarStrip = MakeCanopyMat(new Color(0.86f, 0.44f, 0.12f, 1f));
        var ribMat = MakeCanopyMat(new Color(0.12f, 0.14f, 0.15f, 1f));
        var mouthMat = MakeCanopyMat(new Color(0.05f, 0.06f, 0.07f, 1f));
        var cordMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.10f, 0.11f, 0.12f, 1f),
            Roughness = 0.85f,
        };
        var riserMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.16f, 0.18f, 0.15f, 1f),
            Roughness = 0.82f,
        };
        var sliderMat = MakeCanopyMat(new Color(0.14f, 0.16f, 0.17f, 1f));

        var cellWidth = CanopySpan / CellCount;
        // cordST is begun here but only filled by the suspension lines at the end.
        var oliveST = new SurfaceTool();
        var slateST = new SurfaceTool();
        var scarST = new SurfaceTool();
        var mouthST = new SurfaceTool();
        var ribST = new SurfaceTool();
        var cordST = new SurfaceTool();
        oliveST.Begin(Mesh.PrimitiveType.Triangles);
        slateST.Begin(Mesh.PrimitiveType.Triangles);
        scarST.Begin(Mesh.PrimitiveType.Triangles);
        mouthST.Begin(Mesh.PrimitiveType.Triangles);
        ribST.Begin(Mesh.PrimitiveType.Triangles);
        cordST.Begin(Mesh.PrimitiveType.Triangles);

        // Airfoil-ish cross-section profiles by normalized chord position (0 front .. 1 trailing edge).
        var sections = new[]
        {
            (x: 0.00f, upper: 0.18f, lower: -0.14f),
            (x: 0.18f, upper: 0.50f, lower: -0.06f),
            (x: 0.45f, upper: CanopyThickness, lower: -0.02f),
            (x: 0.76f, upper: 0.24f, lower: 0.00f),
            (x: 0.85f, upper: 0.15f, lower: 0.00f),
            (x: 1.00f, upper: 0.04f, lower: 0.00f),
        };

        for (var c = 0; c < CellCount; c++)
        {
            // The centre cell uses the amber strip material, cells 1 and 5 use olive, and the rest
            // use slate.
            var target = c == 3 ? scarST : (c == 1 || c == 5) ? oliveST : slateST;
            // Only the centre cell's skin reaches the trailing edge. The others stop at chord
            // 0.85, which is z 1.02, and the brake flaps fill the remaining 0.3825 (the hingeZ and
            // flapLen values).
            var lastSection = c == 3 ? sections.Length - 1 : sections.Length - 2;
            var xNear = -3.1f + c * cellWidth;
            var xFar = xNear + cellWidth;
            var xMid = (xNear + xFar) * 0.5f;
            // Each cell is drawn as two spanwise strips, so its middle bulges up by 0.12 thickness
            // units, like a billowed cell.
            var profile = new[] { (x: xNear, arch: 0f), (x: xMid, arch: 0.12f), (x: xFar, arch: 0f) };

            for (var p = 0; p < profile.Length - 1; p++)
            {
                var xa = profile[p].x;
                var xb = profile[p + 1].x;
                var yaArch = ArchY(xa);
                var ybArch = ArchY(xb);
                var archHereA = profile[p].arch;
                var archHereB = profile[p + 1].arch;

                for (var s = 0; s < lastSection; s++)
                {
                    var za = (sections[s].x - 0.45f) * CanopyChord;
                    var zb = (sections[s + 1].x - 0.45f) * CanopyChord;
                    // Top and Bot name the chordwise order here, not the vertical side: A and B
                    // are the span ends, and the second pair lies one section further back.
                    var aTopA = new Vector3(xa, CanopyAboveShoulders + yaArch + (sections[s].upper + archHereA) * CanopyThickness, za);
                    var aTopB = new Vector3(xb, CanopyAboveShoulders + ybArch + (sections[s].upper + archHereB) * CanopyThickness, za);
                    var aBotB = new Vector3(xb, CanopyAboveShoulders + ybArch + (sections[s + 1].upper + archHereB) * CanopyThickness, zb);
                    var aBotA = new Vector3(xa, CanopyAboveShoulders + yaArch + (sections[s + 1].upper + archHereA) * CanopyThickness, zb);
                    AddQuad(target, aTopA, aTopB, aBotB, aBotA);

                    // Underside, with the arch bulge inverted and reduced.
                    var aBotA2 = new Vector3(xa, CanopyAboveShoulders + yaArch + (sections[s].lower + archHereA * -0.42f) * CanopyThickness, za);
                    var aBotB2 = new Vector3(xb, CanopyAboveShoulders + ybArch + (sections[s].lower + archHereB * -0.42f) * CanopyThickness, za);
                    var aTopB2 = new Vector3(xb, CanopyAboveShoulders + ybArch + (sections[s + 1].lower + archHereB * -0.42f) * CanopyThickness, zb);
                    var aTopA2 = new Vector3(xa, CanopyAboveShoulders + yaArch + (sections[s + 1].lower + archHereA * -0.42f) * CanopyThickness, zb);
                    AddQuad(target, aBotA2, aTopA2, aTopB2, aBotB2);
                }

                // Leading-edge mouth between the upper and lower skins.
                var mouthZ = (sections[0].x - 0.45f) * CanopyChord;
                var mouthTopA = new Vector3(xa, CanopyAboveShoulders + yaArch + (sections[0].upper + archHereA) * CanopyThickness, mouthZ);
                var mouthTopB = new Vector3(xb, CanopyAboveShoulders + ybArch + (sections[0].upper + archHereB) * CanopyThickness, mouthZ);
                var mouthBotB = new Vector3(xb, CanopyAboveShoulders + ybArch + (sections[0].lower + archHereB * -0.42f) * CanopyThickness, mouthZ);
                var mouthBotA = new Vector3(xa, CanopyAboveShoulders + yaArch + (sections[0].lower + archHereA * -0.42f) * CanopyThickness, mouthZ);
                AddQuad(mouthST, mouthTopA, mouthBotA, mouthBotB, mouthTopB);
            }

            // Outer side walls
            if (c is 0 or (CellCount - 1))
            {
                var x = c == 0 ? xNear : xFar;
                var ax = ArchY(x);
                for (var s = 0; s < sections.Length - 1; s++)
                {
                    var za = (sections[s].x - 0.45f) * CanopyChord;
                    var zb = (sections[s + 1].x - 0.45f) * CanopyChord;
                    var top = new Vector3(x, CanopyAboveShoulders + ax + sections[s].upper * CanopyThickness, za);
                    var topNext = new Vector3(x, CanopyAboveShoulders + ax + sections[s + 1].upper * CanopyThickness, zb);
                    var botNext = new Vector3(x, CanopyAboveShoulders + ax + sections[s + 1].lower * CanopyThickness - 0.26f, zb);
                    var botNow = new Vector3(x, CanopyAboveShoulders + ax + sections[s].lower * CanopyThickness - 0.26f, za);
                    AddQuad(slateST, top, topNext, botNext, botNow);
                }
            }
            else
            {
                // Rib wall at the cell's near edge.
                var x = xNear;
                var ax = ArchY(x);
                for (var s = 0; s < sections.Length - 2; s++)
                {
                    var za = (sections[s].x - 0.45f) * CanopyChord;
                    var zb = (sections[s + 1].x - 0.45f) * CanopyChord;
                    var pa = new Vector3(x, CanopyAboveShoulders + ax + sections[s].upper * CanopyThickness, za);
                    var pb = new Vector3(x, CanopyAboveShoulders + ax + sections[s + 1].upper * CanopyThickness, zb);
                    var pc = new Vector3(x, CanopyAboveShoulders + ax + sections[s + 1].lower * CanopyThickness, zb);
                    var pd = new Vector3(x, CanopyAboveShoulders + ax + sections[s].lower * CanopyThickness, za);
                    AddQuad(ribST, pa, pb, pc, pd);
                }
            }
        }

        // Each material becomes its own MeshInstance3D under the scaled canopy node.
        AddSurfaceMesh(_canopyNode, "CanopyOlive", oliveST, olive);
        AddSurfaceMesh(_canopyNode, "CanopySlate", slateST, slate);
        AddSurfaceMesh(_canopyNode, "CanopyAmber", scarST, scarStrip);
        AddSurfaceMesh(_canopyNode, "CanopyMouths", mouthST, mouthMat);
        AddSurfaceMesh(_canopyNode, "CanopyRibs", ribST, ribMat);

        // Pilot chute + bridle line to the canopy.
        var bridleST = new SurfaceTool();
        bridleST.Begin(Mesh.PrimitiveType.Triangles);
        // The bridle and pilot chute are canopy children, so they scale and rotate with it.
        var bridleFrom = new Vector3(0, 3.9732f, 0.3825f);  // low canopy leading edge
        var bridleTo = new Vector3(0, 4.01f, 2.5525f);      // pilot chute
        AddCord(bridleST, bridleFrom, bridleTo, 0.008f);
        AddSurfaceMesh(_canopyNode, "PilotBridle", bridleST, cordMat);

        _canopyNode.AddChild(new MeshInstance3D
        {
            Name = "PilotChute",
            Mesh = new SphereMesh { Radius = 0.22f, Height = 0.24f, RadialSegments = 10, Rings = 5 },
            MaterialOverride = scarStrip,
            Position = bridleTo,
            Scale = new Vector3(1f, 0.7f, 1.3f),
        });

        // Must match the constants in UpdateBrakeLines.
        const float hingeZ = 1.0200001f;
        const float flapLen = 0.38250002f;

        // Brake flap assemblies hinged along the rear of the canopy.
        _leftBrakePivot = BuildArchedBrakeFlap("BrakeFlap_L", 0, 2, cellWidth, hingeZ, flapLen, scarStrip);
        _rightBrakePivot = BuildArchedBrakeFlap("BrakeFlap_R", 4, 6, cellWidth, hingeZ, flapLen, scarStrip);
        _canopyNode.AddChild(_leftBrakePivot);
        _canopyNode.AddChild(_rightBrakePivot);

        // Slider: a flat plate riding the lines above the risers.
        _sliderNode = new Node3D { Name = "Slider", Position = new Vector3(0, 0.70f, 0) };
        _sliderNode.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.588f, 0.015f, 0.24f) },
            MaterialOverride = sliderMat,
        });
        _canopyNode.AddChild(_sliderNode);

        // Risers: left/right pairs fanning from the pilot's shoulder straps up to the line attach points.
        var leftRiserTop = new Vector3(-0.2604f, RiserLength, 0f);
        var rightRiserTop = new Vector3(0.2604f, RiserLength, 0f);
        // The top flares out to 0.2604.
        var leftRiserBot = new Vector3(-RiserHalfWidth, 0.03f, 0f);
        var rightRiserBot = new Vector3(RiserHalfWidth, 0.03f, 0f);
        var riserST = new SurfaceTool();
        riserST.Begin(Mesh.PrimitiveType.Triangles);
        // Each riser is a front and a rear cord, offset in z, that spread slightly from bottom to
        // top.
        AddCord(riserST, leftRiserBot + new Vector3(0, 0, -0.04f), leftRiserTop + new Vector3(0, 0, -0.05f), 0.019f);
        AddCord(riserST, leftRiserBot + new Vector3(0, 0, 0.04f), leftRiserTop + new Vector3(0, 0, 0.05f), 0.019f);
        AddCord(riserST, rightRiserBot + new Vector3(0, 0, -0.04f), rightRiserTop + new Vector3(0, 0, -0.05f), 0.019f);
        AddCord(riserST, rightRiserBot + new Vector3(0, 0, 0.04f), rightRiserTop + new Vector3(0, 0, 0.05f), 0.019f);
        AddSurfaceMesh(_canopyNode, "Risers", riserST, riserMat);

        // Suspension lines: thin cords from each cell attach point down to the riser tops.
        var attachZ = new[] { -0.91800004f, -0.102f, 0.867f };
        var lineST = cordST;
        // Inclusive bound: the loop hits all eight cell edges, giving 24 lines. Edges left of x 0
        // go to the left riser and the rest to the right riser.
        for (var c = 0; c <= CellCount; c++)
        {
            var x = -3.1f + c * cellWidth;
            var lineY = CanopyAboveShoulders + ArchY(x) - 0.02f;
            var riser = x < 0 ? leftRiserTop : rightRiserTop;
            for (var i = 0; i < attachZ.Length; i++)
            {
                var hang = new Vector3(x, lineY, attachZ[i]);
                // The front row goes to the front riser cord and both rear rows go to the rear
                // one.
                var attach = riser + new Vector3(0, 0, i == 0 ? -0.05f : 0.05f);
                AddCord(lineST, attach, hang, 0.0075f);
            }
        }
        AddSurfaceMesh(_canopyNode, "SuspensionLines", lineST, cordMat);
    }

    /// <summary>Arched brake flap spanning cells [cellStart..cellEnd], hinged at z = hingeZ.</summary>
    private static Node3D BuildArchedBrakeFlap(string name, int cellStart, int cellEnd, float cellWidth, float hingeZ, float flapLen, Material mat)
    {
        // The pivot is placed at the hinge z. Its y is set after the mesh is built.
        var pivot = new Node3D { Name = name, Position = new Vector3(0, 0, hingeZ) };

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        for (var c = cellStart; c <= cellEnd; c++)
        {
            var xNear = -3.1f + c * cellWidth;
            var xFar = xNear + cellWidth;
            var xMid = (xNear + xFar) * 0.5f;
            // The flap bulge is smaller (0.08) than the canopy cell bulge (0.12).
            var profile = new[] { (x: xNear, arch: 0f), (x: xMid, arch: 0.08f), (x: xFar, arch: 0f) };

            for (var p = 0; p < profile.Length - 1; p++)
            {
                var xa = profile[p].x;
                var xb = profile[p + 1].x;
                var yaArch = ArchY(xa);
                var ybArch = ArchY(xb);
                var archHereA = profile[p].arch;
                var archHereB = profile[p + 1].arch;

                // Upper surface
                var aTopA = new Vector3(xa, CanopyAboveShoulders + yaArch + (0.15f + archHereA) * CanopyThickness, 0);
                var aTopB = new Vector3(xb, CanopyAboveShoulders + ybArch + (0.15f + archHereB) * CanopyThickness, 0);
                var aBotB = new Vector3(xb, CanopyAboveShoulders + ybArch + 0.0176f, flapLen);
                var aBotA = new Vector3(xa, CanopyAboveShoulders + yaArch + 0.0176f, flapLen);
                AddQuad(st, aTopA, aTopB, aBotB, aBotA);

                // Underside
                var aBotA2 = new Vector3(xa, CanopyAboveShoulders + yaArch, 0);
                var aBotB2 = new Vector3(xb, CanopyAboveShoulders + ybArch, 0);
                var aTopB2 = new Vector3(xb, CanopyAboveShoulders + ybArch, flapLen);
                var aTopA2 = new Vector3(xa, CanopyAboveShoulders + yaArch, flapLen);
                AddQuad(st, aBotA2, aTopA2, aTopB2, aBotB2);
            }
        }

        // Raise the pivot to the arch height at the flap centre; the mesh is offset back down.
        var cx = -3.1f + (cellStart + cellEnd + 1) * 0.5f * cellWidth;
        // The pivot is raised and the mesh is shifted down by the same amount, so pitching the
        // pivot rotates the flap about a hinge at this height, not about the origin.
        var pivotY = CanopyAboveShoulders + ArchY(cx) + 0.0176f;
        pivot.Position = new Vector3(0, pivotY, hingeZ);

        st.GenerateNormals();
        var flapMesh = st.Commit();

        var flapNode = new MeshInstance3D
        {
            Name = name + "Mesh",
            Mesh = flapMesh,
            MaterialOverride = mat,
            Position = new Vector3(0, -pivotY, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
        };
        pivot.AddChild(flapNode);
        return pivot;
    }

    /// <summary>Arch drop of the canopy at spanwise position x.</summary>
    private static float ArchY(float x)
    {
        // A parabola in the span fraction: 0 at the centre, -0.68 at ±3.1, and about -0.213 at
        // ±1.736.
        var toward = x / (CanopySpan * 0.5f);
        return -ArchHeight * toward * toward;
    }

    private static StandardMaterial3D MakeCanopyMat(Color colour) => new()
    {
        AlbedoColor = colour,
        Roughness = 0.78f,
        Metallic = 0f,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };

    private static void AddSurfaceMesh(Node3D parent, string name, SurfaceTool st, Material mat)
    {
        // Normals are generated before Commit. Each call adds a new child, so calling it twice on
        // one tool would duplicate meshes.
        st.GenerateNormals();
        var inst = new MeshInstance3D
        {
            Name = name,
            Mesh = st.Commit(),
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
        };
        parent.AddChild(inst);
    }

    private static void AddQuad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        // Two triangles, (a,b,c) and (a,c,d). Vertex order sets the front face, which matters only
        // for materials that cull.
        st.AddVertex(a); st.AddVertex(b); st.AddVertex(c);
        st.AddVertex(a); st.AddVertex(c); st.AddVertex(d);
    }

    private static void AddStrap(SurfaceTool st, Vector3 from, Vector3 to, float halfWidth)
        => AddCord(st, from, to, halfWidth);

    /// <summary>Two crossed quads forming a thin cord segment between two points.</summary>
    private static void AddCord(SurfaceTool st, Vector3 from, Vector3 to, float radius)
    {
        var along = (to - from).Normalized();
        // Normally perpendicular to both the cord and world forward. When the cord is within about
        // 6° of forward (cross length below 0.1), world right is used instead.
        var perp = along.Cross(Vector3.Forward);
        if (perp.LengthSquared() < 0.01f) perp = along.Cross(Vector3.Right);
        perp = perp.Normalized() * radius;
        // The second quad is perpendicular to both the cord and the first quad, so the cord reads
        // as solid from most angles. There are no end caps.
        var third = along.Cross(perp.Normalized()).Normalized() * radius;

        AddQuad(st, from - perp, from + perp, to + perp, to - perp);
        AddQuad(st, from - third, from + third, to + third, to - third);
    }

    /// <summary>Procedural wind rush and canopy flutter that follow airspeed and brake input.</summary>
    private sealed partial class ParachuteWindAudio : AudioStreamPlayer3D
    {
        /// <summary>
        /// At 22050 Hz, a 0.12 s buffer holds about 2646 frames.
        /// </summary>
        private const int MixRate = 22050;
        /// <summary>
        /// A fixed seed gives each instance the same noise sequence.
        /// </summary>
        private readonly Random _rng = new(802942);
        private AudioStreamGeneratorPlayback? _playback;
        private float _targetSpeed;
        private float _targetBrake;
        private bool _active;
        private float _speed;
        private float _brake;
        private float _lowNoise;
        private float _midNoise;
        private double _flutterPhase;

        public override void _Ready()
        {
            // Called before routing the stream to the SFX bus.
            AudioBuses.Ensure();
            Stream = new AudioStreamGenerator { MixRate = MixRate, BufferLength = 0.12f };
            Bus = "SFX";
            UnitSize = 14f;
            MaxDistance = 120f;
            // Play comes first because the generator's playback object is only available from a
            // playing stream.
            Play();
            _playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
        }

        public void Drive(float airspeed, float brake, bool active)
        {
            // Drive only stores targets. Smoothing happens per sample in _Process.
            _targetSpeed = MathF.Max(0f, airspeed);
            _targetBrake = Math.Clamp(brake, 0f, 1f);
            _active = active;
        }

        public override void _Process(double delta)
        {
            if (_playback is null) return;
            var frames = _playback.GetFramesAvailable();
            if (frames <= 0) return;

            // When idle, silent frames are pushed so the buffer stays fed without running the
            // synthesis.
            if (!_active && _speed < 0.2f)
            {
                for (var i = 0; i < frames; i++) _playback.PushFrame(Vector2.Zero);
                return;
            }

            var buffer = new Vector2[frames];
            for (var i = 0; i < frames; i++)
            {
                var target = _active ? _targetSpeed : 0f;
                // One-pole smoothing per sample. Speed settles in about 1250 samples (roughly 57
                // ms) and brake in about 833 (roughly 38 ms). When inactive, speed decays to 0
                // until the silent branch takes over below 0.2.
                _speed += (target - _speed) * 0.0008f;
                _brake += (_targetBrake - _brake) * 0.0012f;
                var white = (float)(_rng.NextDouble() * 2.0 - 1.0);
                // Two low-pass filters of the same white noise. The slow one gives rumble and the
                // faster one a brighter hiss.
                _lowNoise += (white - _lowNoise) * 0.035f;
                _midNoise += (white - _midNoise) * 0.18f;
                // A speed of 14 maps to 1, capped at 1.3.
                var speedNorm = Math.Clamp(_speed / 14f, 0f, 1.3f);
                // The flutter rate in Hz rises with speed and brake. For example, speedNorm 1 with
                // brake 0.5 gives 14.5 Hz. The phase is wrapped to 0..1 to keep its precision.
                _flutterPhase += (6.5 + 6.0 * speedNorm + 4.0 * _brake) * (1.0 / MixRate);
                _flutterPhase -= Math.Floor(_flutterPhase);
                // The flutter envelope swings between 0.3 and 1.0.
                var flutter = 0.65f + 0.35f * MathF.Sin((float)(_flutterPhase * Math.Tau));
                // Rush grows with the square of speedNorm, so it is faint at low speed.
                var rush = (_midNoise * 0.42f + _lowNoise * 0.72f) * speedNorm * speedNorm * 0.28f;
                var flap = _lowNoise * flutter * (0.1f + 0.18f * _brake) * speedNorm;
                // Tanh soft-clips the mix, keeping samples within ±0.48. The mono sample is copied
                // to both channels.
                var sample = MathF.Tanh((rush + flap) * 1.4f) * 0.48f;
                buffer[i] = new Vector2(sample, sample);
            }
            _playback.PushBuffer(buffer);
        }
    }
}
