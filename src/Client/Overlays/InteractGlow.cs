using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Client.Overlays;

// The honest-affordance overlay: on configured things the camera has (approximately) lined up
// with, a shell of that thing's own mesh glows a faint rim - one per MeshInstance3D, oriented
// and posed exactly like what it copies, so it reads as "this exact thing reacted", never a
// badge. Reuses world meshes and their own materials; the per-frame work is transform copies.
//
// THE COMPOSITE BRACKET. The outline MATERIAL (a second-pass hull) read only on caps and
// filled the whole silhouette on barrel quads at camera-facing polar angles (07-21-pm
// Findings: read as a flat filled bar); the dashed silhouette line (06-17 am) had bad
// artefacts; so the cue is a cheap overlay - a Fresnel RIM as a FRONT surface (real within
// screen pixelation, and the rim line IS the silhouette outline) over a TIGHT RIGID SHELL
// (the source mesh scaled slightly about its own centroid, never per-triangle normal
// displacement - that was the bloated-quads / blob failure). No backface pass; the source mesh
// stays opaque on top.
public sealed partial class InteractGlow : Node3D
{
    const string RimShaderPath = "res://Assets/Shaders/Ui/InteractGlow.gdshader";
    const string ShellShaderPath = "res://Assets/Shaders/Ui/InteractGlowShell.gdshader";
    const int MaxCopies = 48;

    const float DefaultSway = 0.12f;           // foliage sway_amount fallback (atlas.gdshader)
    // Two-material copies (solid): FRONT rim over rigid SHELL. Cards reuse the Fresnel rim alone.

    readonly ShaderMaterial _solid;     // rim over shell
    readonly ShaderMaterial _shell;     // tight rigid shell under the solid rim
    readonly ShaderMaterial _card;      // foliage-masked rim (fresnel alone)
    Node3D _node;
    long _forage = -1;
    int _buildPieceId;
    long _townPieceKey = -1;
    bool _offered;
    float _strength;
    public bool Suppressed { get; set; }

    readonly List<(GeometryInstance3D Source, GeometryInstance3D Copy)> _copies = [];
    readonly List<(Mesh Mesh, Transform3D Placement)> _scratchBuildParts = [];
    readonly Stack<MeshInstance3D> _freeMeshes = new();
    readonly Stack<MultiMeshInstance3D> _freeMultiMeshes = new();
    GlowStyle _style = GlowStyle.Interact;

    public InteractGlow()
    {
        Name = "InteractGlow";
        TopLevel = true;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        // Stays hidden until _Process sees a strength above zero with copies present.
        Visible = false;                                // never lit at rest: zero identity

        _shell = new ShaderMaterial { Shader = GD.Load<Godot.Shader>(ShellShaderPath) };
        _shell.RenderPriority = 19;
        _solid = new ShaderMaterial { Shader = GD.Load<Godot.Shader>(RimShaderPath) };
        _solid.RenderPriority = 19;
        // The shell draws as the next pass of the rim, so every solid copy gets both from one
        // override.
        _solid.NextPass = _shell;
        _card = new ShaderMaterial { Shader = GD.Load<Godot.Shader>(RimShaderPath) };
        _card.RenderPriority = 19;
        _card.SetShaderParameter("use_mask", true);
        _card.SetShaderParameter("fill_alpha", 0.06f);           // a faint body, never the whole quad
        _card.SetShaderParameter("rim_alpha", 0.7f);
        ApplyStyle(GlowStyle.Interact);
    }

    // A configured (approximately) aimed thing offers its glow; null = nothing aimed. World
    // gizmo overlays call this each frame (0.3 s hysteresis per gizmo), never directly.
    public void ShowNode(Node3D root, GlowStyle? style = null)
    {
        // Checked in this order so a freed node is never called into.
        if (root == null || !GodotObject.IsInstanceValid(root) || !root.IsInsideTree() || !IsInsideTree())
        {
            // A frame-late overlay must not resurrect a mesh freed or reparented after the
            // pick that found it. Tearing the old outline down waits for it to age out.
            _offered = false;
            return;
        }
        ApplyNode(root, style);
    }

    // Test seam: same path as ShowNode, without the in-tree guard the dev overlay path is
    // guaranteed to satisfy.
    internal void ShowNodeForTest(Node3D root, GlowStyle? style = null) => ApplyNode(root, style);

    void ApplyNode(Node3D root, GlowStyle? style)
    {
        // Offering is marked before the stable check, so a stable target keeps fading in.
        _offered = true;
        ApplyStyle(style ?? GlowStyle.Interact);
        // Only the style is refreshed for the same root. Skipping Release and Collect keeps the
        // current strength, so re-offering every frame never restarts the bloom.
        if (root == _node) return;        // stable target: keep the live hull
        Release();
        _node = root;
        Collect(root);
        // The strength resets only on a new target, so each fresh hull fades in from zero.
        _strength = 0f;                   // blooms in on a fresh target
    }

    // The forage entry point: one grass tuft in the shared prop field, entered while the aim
    // has the player's attention (Aiming.cs: ~0.15 s hysteresis tracks eased-aim motion). The
    // base covers the player-built dynamic props too - only the missing-mesh signal narrows
    // it. Same staleness contract as ShowNode.
    public void ShowForage(long id)
    {
        // The same tuft offered again keeps its copy and strength. The other ids must be clear, so
        // a tuft never counts as stable while a node or piece is shown.
        if (id == _forage && _node == null && _buildPieceId <= 0 && _townPieceKey < 0) { _offered = true; return; }  // stable
        if (!IsInsideTree() || BushCutField.Current?.TryGetForage(id, out var at, out var meshIndex) != true)
        { _offered = false; return; }
        ApplyStyle(GlowStyle.Interact);
        ApplyForage(id, at, meshIndex);
    }

    // The build-mode mode-coherence invariant, player-affordance side. A future outline must use
    // the same "suggested placement" style as the ghost and confirm gate (Place=Good, remove/
    // demolish=Warn); the shell/rim only REPLICATE THAT DECISION - they must never re-decide
    // targeting or reintroduce ray/projection code into BuildingUi.
    public void ShowBuildPiece(int pieceId, GlowStyle style)
    {
        BuildField field;
        BuildRecord record;
        if (pieceId <= 0 || !IsInsideTree() || (field = BuildField.Current) == null
            || !field.TryGetRecord(pieceId, out record))
        { _offered = false; return; }
        // Dynamic pieces have a live node, so the glow follows that node. Every other piece is
        // drawn from its chunk meshes at a fixed pose.
        if (ItemDatabase.Has(record.ItemId) && BuildField.IsDynamicPiece(ItemDatabase.Get(record.ItemId)))
        {
            var node = field.Find(pieceId);
            if (node != null && GodotObject.IsInstanceValid(node) && node.IsInsideTree())
            { ApplyNode(node, style); return; }
        }
        ApplyStyle(style);
        // This runs after ApplyStyle, so a mode change (Good to Warn) still recolours a piece that
        // is already shown.
        if (pieceId == _buildPieceId && _node == null && _forage < 0 && _townPieceKey < 0)  { _offered = true; return; }  // stable
        if (!field.Chunks.TryGetPieceMeshes(record, _scratchBuildParts)) { _offered = false; return; }
        ApplyBuildPiece(pieceId, _scratchBuildParts);
    }

    public void ShowTownPiece(long key, GlowStyle style)
    {
        BuildField field;
        SettlementBuilding building;
        PiecePlacement placement;
        ItemDefinition item;
        if (key < 0 || !IsInsideTree() || (field = BuildField.Current) == null
            || TownDamageField.Current?.IsDown(key) == true
            || !TownDamageField.TryPiece(key, out building, out placement, out item))
        { _offered = false; return; }
        ApplyStyle(style);
        if (key == _townPieceKey && _node == null && _forage < 0 && _buildPieceId <= 0)  { _offered = true; return; }
        var pose = SettlementStructures.Placement(placement, true);
        if (!field.Chunks.TryGetPieceMeshes(item, pose, _scratchBuildParts)) { _offered = false; return; }
        // Zero as the piece id keeps the build-piece liveness check in _Process from releasing a
        // town piece. Only the town key tracks it.
        ApplyBuildPiece(0, _scratchBuildParts, key);
    }

    // Test seam: the same arrangement as ShowBuildPiece, but the pose "source" is an explicit
    // mesh list instead of a serialized build-chunk packet - exact replication is checked
    // against the SAME atlas meshes the ghost chunks draw.
    internal void ShowBuildPieceForTest(int pieceId,
        IReadOnlyList<(Mesh Mesh, Transform3D Placement)> parts, GlowStyle style)
    {
        ApplyStyle(style);
        if (pieceId == _buildPieceId && _node == null && _forage < 0 && _townPieceKey < 0)  { _offered = true; return; }
        ApplyBuildPiece(pieceId, parts);
    }

    void ApplyBuildPiece(int pieceId, IReadOnlyList<(Mesh Mesh, Transform3D Placement)> parts, long townPieceKey = -1)
    {
        Release();
        _offered = true;
        _buildPieceId = pieceId;
        _townPieceKey = townPieceKey;
        _strength = 0f;
        // Parts past MaxCopies are silently not drawn.
        var count = Mathf.Min(parts.Count, MaxCopies);
        for (var index = 0; index < count; index++)
        {
            var part = parts[index];
            var copy = TakeMesh();
            copy.Mesh = part.Mesh;
            copy.MaterialOverride = _solid;
            // The shell scales about this centre. A per-instance parameter lets every copy share
            // the one _solid material.
            copy.SetInstanceShaderParameter("shell_centre", part.Mesh.GetAabb().GetCenter());
            copy.GlobalTransform = part.Placement;
            copy.Visible = true;
            // A null source marks the placement as fixed, so _Process never samples a transform
            // for it.
            _copies.Add((null, copy));
        }
    }

    // Visible style parity probe (script, not screenshots): the forage cue must read as the
    // progress tint, the build ghost's mode colour - and back to the interact tint when an
    // atom clears it, so no stale style outlives its claim.
    internal GlowStyle CurrentStyle => _style;

    void ApplyStyle(GlowStyle style)
    {
        // The Nil check forces the first write: the constructor calls this with Interact, which is
        // already the field's default, so without it the tint and alphas would never reach the
        // shaders.
        if (style == _style && _solid.GetShaderParameter("tint").VariantType != Variant.Type.Nil) return;
        _style = style;
        _solid.SetShaderParameter("tint", style.Tint);
        _solid.SetShaderParameter("fill_alpha", style.Fill);
        _solid.SetShaderParameter("rim_alpha", style.Rim);
        _solid.SetShaderParameter("rim_power", style.RimPower);
        _shell.SetShaderParameter("tint", style.Tint);
        _shell.SetShaderParameter("shell_alpha", style.Shell);
        _shell.SetShaderParameter("shell_width", style.ShellWidth);
        _card.SetShaderParameter("tint", style.Tint);
    }

    // The field-probe invariant (standing order 01-22): hull lifecycle is driven ONLY by the
    // probe's authorised state - probe drops, the field swapping under a STALE id, or the atom
    // clearing restore the pool/shader pose instead of lingering on a mesh that no longer
    // reads as what the player aims at. Called before the copies exist.
    internal void ShowForageForTest(long id, Transform3D at, int meshIndex) => ApplyForage(id, at, meshIndex);

    // Copy count, for the reconcile assertion (a dead cut's hull is never reapplied).
    internal int CopyCount => _copies.Count;
    internal GeometryInstance3D FirstCopy => _copies.Count > 0 ? _copies[0].Copy : null;

    void ApplyForage(long id, Transform3D at, int meshIndex)
    {
        Release();
        _offered = true;
        _forage = id;
        _strength = 0f;
        var mesh = PropMaterial.MeshOf(meshIndex);
        var copy = TakeMesh();
        copy.Mesh = mesh;
        copy.GlobalTransform = at;
        copy.Visible = true;
        if (PropMaterial.IsMushroom(meshIndex))
        {
            // No alpha mask for mere existence: the tight shell + rim of the real cap.
            copy.MaterialOverride = _solid;
            copy.SetInstanceShaderParameter("shell_centre", mesh.GetAabb().GetCenter());
        }
        else
        {
            // Foliage-masked overlay: the hull is the CUTOUT, not the quad - fresnel alone, so
            // no outline ever silhouettes the whole quad rectangle (Gate D default).
            var source = PropMaterial.MaterialOf(meshIndex) as ShaderMaterial;
            // With no prop material, the mask is set to an empty Variant.
            _card.SetShaderParameter("mask", source?.GetShaderParameter("prop_atlas") ?? default);
            _card.SetShaderParameter("prop_height", Param(source, "prop_height", 0.8f));
            _card.SetShaderParameter("sway_amount", Param(source, "sway_amount", DefaultSway));
            copy.MaterialOverride = _card;
        }
        _copies.Add((null, copy));
    }

    public void ShowNothing() => _offered = false;

    public override void _Process(double delta)
    {
        // This only hides the glow: the copies, the target and the strength stay as they are for
        // when suppression ends.
        if (Suppressed) { Visible = false; return; }
        // Harvested/cut link dead -> drop the hull now, not when it ages out.
        if (_forage >= 0 && BushCuts.IsCut(_forage)
            || _buildPieceId > 0 && BuildField.Current?.Contains(_buildPieceId) != true
            || (_townPieceKey >= 0 && TownDamageField.Current?.IsDown(_townPieceKey) == true))
            Release();

        var alpha = _offered ? 1f : 0f;
        // Each step is delta over the fade time, so a full fade-in takes 0.15 s and a fade-out 0.2
        // s. At 60 fps (delta ≈ 0.0167) that is about 0.11 per frame up and 0.083 down.
        _strength = Mathf.MoveToward(_strength, alpha, (float)delta / (_offered ? 0.15f : 0.2f));
        // Copies go back to the pool only once the fade-out has finished and nothing is offered.
        // An offered target with no copies just stays hidden.
        if (_strength <= 0f || _copies.Count == 0)
        {
            if (!_offered) Release();
            Visible = false;
            return;
        }

        // Voice the SOURCE's transform in its own render tick, early snap copy (health cue
        // playbook: a StringName node path lookup blows the instance budget on snap).
        foreach (var (source, copy) in _copies)
        {
            if (source == null) { copy.Visible = true; continue; }  // build cue: placement is terminal, never sampled
            // A freed or hidden source hides its copy but keeps the slot, so the copy returns if
            // the source shows again.
            if (!GodotObject.IsInstanceValid(source) || !source.IsVisibleInTree())
            { copy.Visible = false; continue; }
            // The interpolated transform matches the pose the source is rendered at in this frame.
            copy.GlobalTransform = source.GetGlobalTransformInterpolated();
            copy.Visible = true;
        }
        // All three materials get the strength each frame, whichever kind of copy is live.
        _solid.SetShaderParameter("strength", _strength);
        _shell.SetShaderParameter("strength", _strength);
        _card.SetShaderParameter("strength", _strength);
        Visible = true;
    }

    void Collect(Node node)
    {
        // The cap counts the whole tree. A CampfireFire returns before its children, so its entire
        // subtree gets no glow.
        if (_copies.Count >= MaxCopies || node is CampfireFire) return;
        switch (node)
        {
            case MeshInstance3D source when source.Mesh != null:
            {
                var copy = TakeMesh();
                copy.Mesh = source.Mesh;
                // The copy takes the source's layers, so the same cameras and light masks see it.
                copy.Layers = source.Layers;
                copy.MaterialOverride = _solid;
                copy.SetInstanceShaderParameter("shell_centre", source.Mesh.GetAabb().GetCenter());
                copy.GlobalTransform = Placement(source);
                // Starts with the source's visibility. _Process keeps it in step after that.
                copy.Visible = source.IsVisibleInTree();
                _copies.Add((source, copy));
                break;
            }
            case MultiMeshInstance3D source when source.Multimesh != null:
            {
                var copy = TakeMultiMesh();
                copy.Multimesh = source.Multimesh;
                // The source's custom bounds are kept, so culling the copy matches culling the
                // source.
                copy.CustomAabb = source.CustomAabb;
                copy.Layers = source.Layers;
                copy.MaterialOverride = _solid;
                copy.SetInstanceShaderParameter(
                    "shell_centre", source.Multimesh.Mesh?.GetAabb().GetCenter() ?? Vector3.Zero);
                copy.GlobalTransform = Placement(source);
                copy.Visible = source.IsVisibleInTree();
                _copies.Add((source, copy));
                break;
            }
        }
        foreach (var child in node.GetChildren())
            Collect(child);
    }

    void Release()
    {
        foreach (var (_, copy) in _copies)
        {
            copy.Visible = false;
            switch (copy)
            {
                case MeshInstance3D meshCopy:
                    // The node stays a child and is reused by TakeMesh. Only the mesh is cleared.
                    meshCopy.Mesh = null;   // drop the shared mesh reference; pool holds the node
                    _freeMeshes.Push(meshCopy);
                    break;
                case MultiMeshInstance3D multiCopy:
                    multiCopy.Multimesh = null;  // drop the shared multimesh reference; pool holds the node
                    _freeMultiMeshes.Push(multiCopy);
                    break;
            }
        }
        // All target ids return to their empty values (-1, 0, -1), which every stable check and
        // the liveness checks in _Process depend on.
        _copies.Clear();
        _node = null;
        _forage = -1;
        _buildPieceId = 0;
        _townPieceKey = -1;
    }

    MeshInstance3D TakeMesh()
    {
        if (_freeMeshes.TryPop(out var copy)) return copy;
        copy = new MeshInstance3D();
        Prepare(copy);
        return copy;
    }

    MultiMeshInstance3D TakeMultiMesh()
    {
        if (_freeMultiMeshes.TryPop(out var copy)) return copy;
        copy = new MultiMeshInstance3D();
        Prepare(copy);
        return copy;
    }

    void Prepare(GeometryInstance3D copy)
    {
        // Copies are placed in world space, independent of this node's own transform.
        copy.TopLevel = true;
        copy.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        copy.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;  // a glow, never a shadow
        copy.GIMode = GeometryInstance3D.GIModeEnum.Disabled;
        copy.Visible = false;
        AddChild(copy, false, InternalMode.Disabled);
    }

    static Transform3D Placement(GeometryInstance3D source) =>
        source.IsInsideTree() ? source.GetGlobalTransformInterpolated() : source.Transform;

    /// <summary>
    /// Float and int parameters are both accepted. Any other type, or no material, gives the
    /// fallback, for example 0.8 for prop_height.
    /// </summary>
    static float Param(ShaderMaterial material, string name, float fallback) =>
        material?.GetShaderParameter(name).VariantType is Variant.Type.Float or Variant.Type.Int
            ? material.GetShaderParameter(name).AsSingle() : fallback;
}
