using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// Makes the body and hair fade out when the camera gets right up on them, so they
/// never block the first-person view.
/// </summary>
public sealed partial class NearLensFade : Node
{
    /// <summary>Closer to the camera than this, the body is not drawn at all.</summary>
    public const float FadeFrom = 0.06f;

    /// <summary>From this distance on, the body is fully opaque.</summary>
    public const float FadeTo = 0.14f;

    /// <summary>
    /// Four rescans a second, so hair or clothing swapped in later is picked up within a quarter of
    /// a second.
    /// </summary>
    private const float RescanEvery = 0.25f;
    /// <summary>
    /// Keeps what each slot held before, so Restore can put it back and can tell whether the faded
    /// copy is still in place.
    /// </summary>
    private readonly Dictionary<Slot, (Material? original, Material placed)> _swapped = new();
    /// <summary>
    /// One faded copy per source, so surfaces that share a material also share its copy.
    /// </summary>
    private readonly Dictionary<Material, BaseMaterial3D> _copies = new();
    private readonly HashSet<ShaderMaterial> _overlays = new();

    private PlayerController? _body;
    private bool _active;
    private float _rescan;

    /// <summary>The fade is in effect right now.</summary>
    public bool Active => _active;

    public override void _Ready() => _body = GetParent() as PlayerController;

    public override void _Process(double delta) => Refresh((float)delta);

    public override void _ExitTree() => Restore();

    /// <summary>Reapplies or undoes the fade four times a second, so hair bought or
    /// switched later is faded too.</summary>
    public void Refresh(float delta)
    {
        // Without a body or model, nothing is applied and nothing is restored.
        if (_body == null || !GodotObject.IsInstanceValid(_body)
            || _body.GetNodeOrNull<Node3D>(_body.ModelPath) is not { } model)
        {
            return;
        }

        if (!_body.IsFirstPersonVisuals)
        {
            if (_active)
            {
                Restore();
            }
            return;
        }

        _rescan -= delta;
        // The first pass after entering first person runs at once; after that, only when the timer
        // runs out.
        if (_active && _rescan > 0) return;

        _rescan = RescanEvery;
        _active = true;
        Apply(model);
    }

    /// <summary>A copy of the material that fades out close to the camera.</summary>
    public static BaseMaterial3D Faded(BaseMaterial3D source)
    {
        // Duplicated so the shared source material, used elsewhere, is left unfaded.
        var copy = (BaseMaterial3D)source.Duplicate();
        copy.DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelDither;
        copy.DistanceFadeMinDistance = FadeFrom;
        copy.DistanceFadeMaxDistance = FadeTo;
        return copy;
    }

    private void Apply(Node3D model)
    {
        foreach (MeshInstance3D mesh in Skinned(model))
        {
            // A whole-mesh override hides the per-surface materials, so only it is swapped.
            // Surface -1 marks it.
            if (mesh.MaterialOverride is { } whole)
            {
                Swap(new Slot(mesh, -1), whole);
            }
            else
            {
                for (int surface = 0; surface < mesh.GetSurfaceOverrideMaterialCount(); surface++)
                {
                    if (mesh.GetActiveMaterial(surface) is { } material)
                    {
                        Swap(new Slot(mesh, surface), material);
                    }
                }
            }

            // Overlay shaders are faded through their parameters instead of being copied. The set
            // makes this happen once per overlay until Restore.
            if (mesh.MaterialOverlay is ShaderMaterial overlay && _overlays.Add(overlay))
            {
                overlay.SetShaderParameter("near_fade_from", FadeFrom);
                overlay.SetShaderParameter("near_fade_to", FadeTo);
            }
        }
    }

    private void Swap(Slot slot, Material active)
    {
        // Without this, a rescan would take the copy already in place as a new source, fade it
        // again and record it as the original.
        if (_swapped.TryGetValue(slot, out var pair) && pair.placed == active) return;
        // Only BaseMaterial3D has distance fade. Other materials stay as they are.
        if (active is not BaseMaterial3D source) return;

        if (!_copies.TryGetValue(source, out var copy))
        {
            copy = Faded(source);
            _copies[source] = copy;
        }

        // Stores the override, not the active material. This is null when the surface uses the
        // mesh's own material, and putting null back returns to it.
        Material? original = slot.Surface < 0
            ? slot.Mesh.MaterialOverride
            : slot.Mesh.GetSurfaceOverrideMaterial(slot.Surface);
        _swapped[slot] = (original, copy);
        Set(slot, copy);
    }

    private void Restore()
    {
        foreach (var (slot, (original, placed)) in _swapped)
        {
            if (!GodotObject.IsInstanceValid(slot.Mesh)) continue;

            Material? current = slot.Surface < 0
                ? slot.Mesh.MaterialOverride
                : slot.Mesh.GetSurfaceOverrideMaterial(slot.Surface);
            // If something else has replaced the copy since, that newer material is kept.
            if (current == placed)
            {
                Set(slot, original);
            }
        }

        foreach (ShaderMaterial overlay in _overlays)
        {
            if (GodotObject.IsInstanceValid(overlay))
            {
                overlay.SetShaderParameter("near_fade_from", 0f);
                overlay.SetShaderParameter("near_fade_to", 0f);
            }
        }

        // The next Apply makes fresh copies and reads the originals again.
        _swapped.Clear();
        _copies.Clear();
        _overlays.Clear();
        _active = false;
    }

    private static void Set(Slot slot, Material? material)
    {
        if (slot.Surface < 0)
        {
            slot.Mesh.MaterialOverride = material;
            return;
        }
        slot.Mesh.SetSurfaceOverrideMaterial(slot.Surface, material);
    }

    /// <summary>
    /// Goes depth-first, a parent before its children. Only skinned meshes, the body and what is
    /// bound to it, are faded.
    /// </summary>
    private static IEnumerable<MeshInstance3D> Skinned(Node node)
    {
        if (node is MeshInstance3D mesh && mesh.Skin != null)
        {
            yield return mesh;
        }

        foreach (Node child in node.GetChildren())
        {
            foreach (MeshInstance3D inner in Skinned(child))
            {
                yield return inner;
            }
        }
    }

    /// <summary>One material place on a mesh: its whole override, or a surface when
    /// <see cref="Surface"/> is not negative.</summary>
    private readonly record struct Slot(MeshInstance3D Mesh, int Surface);
}
