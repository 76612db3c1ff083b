/*
 * Each frame, reads the parent player's wetness from its Vitals child, maps it through Look and
 * eases Shown toward it, rising faster than it falls. While Shown stays at or above DryBelow,
 * visible skinned meshes under the model get an overlay material: the outfit's Body mesh gets the
 * skin material and the rest get the cloth one. A half-second rescan picks up meshes that have
 * been swapped in. The covered set lets Uncover strip the overlays when the player dries or the
 * node leaves the tree.
 */
namespace Zalteno.Core.Actor.Body;

using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;

/// <summary>Lays a wet sheen over the player model's skinned meshes, following the wetness meter; skin and clothing each get their own material.</summary>
public sealed partial class WetLook : Node
{
    public const string ShaderPath = "res://Assets/Shaders/Fx/WetSheen.gdshader";

    private const float DryBelow = 0.02f;
    private const float RescanEvery = 0.5f;

    private readonly HashSet<MeshInstance3D> _covered = [];
    private PlayerController _body;
    private ShaderMaterial _cloth;
    private ShaderMaterial _skin;
    private float _shown;
    private float _rescan;

    public float Shown => _shown;

    // Square root spreads the away-from-dry part of the meter over the slider's whole travel.
    public static float Look(float meter) => Mathf.Clamp(Mathf.Sqrt(Mathf.Clamp(meter / 100f, 0f, 1f) * 1.25f), 0f, 1f);

    /// <summary>
    /// A parent that is not a PlayerController leaves _body null, and _Process then does nothing.
    /// </summary>
    public override void _Ready() => _body = GetParent() as PlayerController;

    public override void _Process(double delta)
    {
        if (_body is null || !GodotObject.IsInstanceValid(_body)) return;
        var model = _body.GetNodeOrNull<Node3D>(_body.ModelPath);
        if (model is null) return;
        var vitals = _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // Look maps a meter of 50 to sqrt(0.625), about 0.79, and reaches 1 from 80 up; a missing
        // Vitals node reads as dry.
        var wet = vitals is null ? 0f : Look(vitals.CurrentWetness);
        // Shown tracks wetness with inertia: it darkens quickly and dries off unhurried.
        _shown = wet > _shown
            ? Mathf.MoveToward(_shown, wet, (float)delta * 0.9f)
            : Mathf.MoveToward(_shown, wet, (float)delta * 0.2f);
        if (_shown < DryBelow)
        {
            if (_covered.Count > 0) Uncover();
            return;
        }
        _rescan -= (float)delta;
        // An empty set forces a scan, so Cover builds the materials before they are set below;
        // with no matching meshes this scan runs every frame.
        if (_rescan <= 0f || _covered.Count == 0)
        {
            _rescan = RescanEvery;
            Cover(model);
        }
        _cloth.SetShaderParameter("wetness", _shown);
        _skin.SetShaderParameter("wetness", _shown);
    }

    public override void _ExitTree() => Uncover();

    private void Cover(Node3D model)
    {
        if (_cloth is null || _skin is null)
        {
            // One shader backs both materials; only the skin material overrides darken and
            // film_roughness.
            var shader = ResourceLoader.Load<Shader>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
            _cloth = new ShaderMaterial { Shader = shader };
            _skin = new ShaderMaterial { Shader = shader };
            _skin.SetShaderParameter("darken", 0.12f);
            _skin.SetShaderParameter("film_roughness", 0.1f);
        }
        // Death and relog swap models while this node lives on; covered list would otherwise name freed meshes.
        _covered.RemoveWhere(mesh => !GodotObject.IsInstanceValid(mesh));
        var outfit = Outfit.For(model);
        var body = outfit is null ? null : model.FindChild(outfit.Body, recursive: true, owned: false) as MeshInstance3D;
        foreach (var mesh in Skinned(model))
        {
            // Meshes that are already covered are skipped and keep their overlay.
            if (!_covered.Add(mesh)) continue;
            mesh.MaterialOverlay = mesh == body ? _skin : _cloth;
        }
    }

    private void Uncover()
    {
        foreach (var mesh in _covered)
            if (GodotObject.IsInstanceValid(mesh)) mesh.MaterialOverlay = null;
        _covered.Clear();
    }

    private static IEnumerable<MeshInstance3D> Skinned(Node node)
    {
        // Names ending in Eyes are excluded with a case-sensitive match.
        if (node is MeshInstance3D mesh && mesh.Visible && mesh.Skin is not null
            && !mesh.Name.ToString().EndsWith("Eyes", System.StringComparison.Ordinal))
            yield return mesh;
        foreach (var child in node.GetChildren())
            foreach (var found in Skinned(child))
                yield return found;
    }
}
