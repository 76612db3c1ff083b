using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Body;

// The way wet clothes read.
//
// Rain touches what you're wearing, so the frame tints the body with the
// shared wet surface (WetSheen): damp shading darkens the angle that's
// catching the light, a thin film takes a soft streaked sheen off the sun and
// the evening light, and built-up water beads along the seams.
//
// Walk out of the rain and it stops; a half-second sweep looks again for
// the gear that came and went since the last look.
public sealed partial class WetLook : Node
{
    public const string ShaderPath = "res://Assets/Shaders/Fx/WetSheen.gdshader";

    // Below this the parameter is zero anyway, but every overlaid mesh would
    // keep drawing it, and a couple of multiplies isn't free.
    private const float DryBelow = 0.02f;

    // How often a wet body looks again for gear that wasn't worn when it was
    // last looked at.
    private const float RescanEvery = 0.5f;

    private static readonly StringName ParamWetness = "wetness";

    public enum SurfaceKind
    {
        Cloth = 0,
        Skin = 1,
        Hair = 2,
        Hard = 3,
        Fur = 4,
    }

    /// <summary>
    /// Every mesh given one of this class's overlays since the last Uncover. Only these meshes are
    /// ever cleared.
    /// </summary>
    private readonly HashSet<MeshInstance3D> _covered = new();
    private PlayerController? _body;
    private ShaderMaterial? _cloth;
    private ShaderMaterial? _skin;
    private ShaderMaterial? _hair;
    private ShaderMaterial? _hard;
    /// <summary>
    /// The smoothed look, from 0 to 1, that every material's wetness parameter is set to.
    /// </summary>
    private float _shown;
    /// <summary>
    /// Seconds left until the next Cover.
    /// </summary>
    private float _rescan;

    public float Shown => _shown;

    // The shader's look over the vitals' 0-100 wetness: the surface goes
    // glossy well before the clothes are soaked through.
    public static float Look(float meter)
        => Mathf.Sqrt(Mathf.Clamp(meter / 100f * 1.25f, 0f, 1f));

    // The wet material for a surface kind: every kind shares the one shader,
    // not its measures.
    public static ShaderMaterial CreateMaterial(
        Shader shader,
        SurfaceKind kind,
        bool useGlobalWetness = false
    )
    {
        ShaderMaterial material = new() { Shader = shader };
        // Cover always builds its materials with the default false, so the height_bias values
        // below take their own-band choices here.
        material.SetShaderParameter("use_global_wetness", useGlobalWetness);

        // A parameter that a kind doesn't set, such as sheen_power outside Skin, keeps the
        // shader's own default. Any kind not listed takes the cloth values.
        switch (kind)
        {
            case SurfaceKind.Skin:
                material.SetShaderParameter("darken", 0.10f);
                material.SetShaderParameter("specular_strength", 0.55f);
                material.SetShaderParameter("film_roughness", 0.14f);
                material.SetShaderParameter("clearcoat_strength", 0.50f);
                material.SetShaderParameter("clearcoat_roughness", 0.10f);
                material.SetShaderParameter("bead_strength", 0.06f);
                material.SetShaderParameter("bead_scale", 85.0f);
                material.SetShaderParameter("damp_variation", 0.08f);
                material.SetShaderParameter("up_bias", 0.35f);
                material.SetShaderParameter("height_bias", 0.25f);
                material.SetShaderParameter("glint", 6.50f);
                material.SetShaderParameter("glint_power", 100.0f);
                material.SetShaderParameter("sheen", 1.10f);
                material.SetShaderParameter("sheen_power", 14.0f);
                break;
            case SurfaceKind.Hair:
                material.SetShaderParameter("darken", 0.48f);
                material.SetShaderParameter("specular_strength", 0.45f);
                material.SetShaderParameter("film_roughness", 0.18f);
                material.SetShaderParameter("clearcoat_strength", 0.42f);
                material.SetShaderParameter("clearcoat_roughness", 0.14f);
                material.SetShaderParameter("bead_strength", 0.05f);
                material.SetShaderParameter("bead_scale", 80.0f);
                material.SetShaderParameter("damp_variation", 0.10f);
                material.SetShaderParameter("up_bias", 0.35f);
                material.SetShaderParameter("height_bias", 0.20f);
                material.SetShaderParameter("glint", 5.50f);
                material.SetShaderParameter("glint_power", 95.0f);
                material.SetShaderParameter("sheen", 0.95f);
                break;
            case SurfaceKind.Hard:
                // A hard surface darkens less than cloth and stays glossier.
                // Under the world's wetness its own height band stays zero
                material.SetShaderParameter("darken", 0.26f);
                material.SetShaderParameter("specular_strength", 0.48f);
                material.SetShaderParameter("film_roughness", 0.16f);
                material.SetShaderParameter("clearcoat_strength", 0.40f);
                material.SetShaderParameter("clearcoat_roughness", 0.12f);
                material.SetShaderParameter("bead_strength", 0.06f);
                material.SetShaderParameter("bead_scale", 60.0f);
                material.SetShaderParameter("damp_variation", 0.10f);
                material.SetShaderParameter("up_bias", 0.45f);
                material.SetShaderParameter(
                    "height_bias",
                    useGlobalWetness ? 0.0f : 0.20f
                );
                material.SetShaderParameter("glint", 6.00f);
                material.SetShaderParameter("glint_power", 110.0f);
                material.SetShaderParameter("sheen", 1.00f);
                break;
            case SurfaceKind.Fur:
                // Wet fur: darker and rougher, with a soft glint rather than
                // a strong sheen
                material.SetShaderParameter("darken", 0.40f);
                material.SetShaderParameter("specular_strength", 0.34f);
                material.SetShaderParameter("film_roughness", 0.26f);
                material.SetShaderParameter("clearcoat_strength", 0.26f);
                material.SetShaderParameter("clearcoat_roughness", 0.20f);
                material.SetShaderParameter("bead_strength", 0.08f);
                material.SetShaderParameter("bead_scale", 55.0f);
                material.SetShaderParameter("damp_variation", 0.14f);
                material.SetShaderParameter("up_bias", 0.65f);
                material.SetShaderParameter("height_bias", 0.0f);
                material.SetShaderParameter("glint", 3.80f);
                material.SetShaderParameter("glint_power", 80.0f);
                material.SetShaderParameter("sheen", 0.70f);
                break;
            default: // Cloth
                // Soft fabric takes the weather: real wet cloth is darker
                // AND shinier, and here the
                // sheen is the wet read, so it's strong
                material.SetShaderParameter("darken", 0.48f);
                material.SetShaderParameter("specular_strength", 0.28f);
                material.SetShaderParameter("film_roughness", 0.34f);
                material.SetShaderParameter("clearcoat_strength", 0.18f);
                material.SetShaderParameter("clearcoat_roughness", 0.26f);
                material.SetShaderParameter("bead_strength", 0.07f);
                material.SetShaderParameter("bead_scale", 72.0f);
                material.SetShaderParameter("damp_variation", 0.15f);
                material.SetShaderParameter("up_bias", 0.45f);
                // Under the world's wetness its own height band stays
                // zero so it does not mean the same thing twice
                material.SetShaderParameter(
                    "height_bias",
                    useGlobalWetness ? 0.0f : 0.50f
                );
                material.SetShaderParameter("glint", 2.80f);
                material.SetShaderParameter("glint_power", 85.0f);
                material.SetShaderParameter("sheen", 0.55f);
                break;
        }

        return material;
    }

    // Every mesh that gets rain: the body is skin, hair is hair, hard gear
    // (helmets, boots, gloves, armour) is hard, the rest is cloth.
    public static SurfaceKind ClassifyHumanoidMesh(
        MeshInstance3D mesh,
        MeshInstance3D? body
    )
    {
        // The outfit's body mesh is bare skin
        if (ReferenceEquals(mesh, body))
            return SurfaceKind.Skin;

        // The checks run in order. The body reference comes first, then the case-sensitive "Hair_"
        // prefix, then the gear words, so a Hair_ mesh whose name also contains a gear word is
        // still hair.
        string name = mesh.Name.ToString();

        // Hair is the hair material, never Cloth
        if (name.StartsWith("Hair_", System.StringComparison.Ordinal))
            return SurfaceKind.Hair;

        // Gear words match as substrings in any case, anywhere in the name, so "Boots_L" counts as
        // hard.
        return IsSmoothOrHardGear(name)
            ? SurfaceKind.Hard
            : SurfaceKind.Cloth;
    }

    // Smooth gear rides the hard material, going by its mesh name
    public static bool IsSmoothOrHardGear(string name)
        => name.Contains("helmet", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("boot", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("shoe", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("loafer", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("flat", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("gauntlet", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("glove", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("armour", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("armor", System.StringComparison.OrdinalIgnoreCase)
            || name.Contains("visor", System.StringComparison.OrdinalIgnoreCase);

    public override void _Ready()
        => _body = GetParent() as PlayerController;

    public override void _Process(double delta)
    {
        // A freed body stops the work before anything touches it. If the parent is not a
        // PlayerController, _body stays null and this node does nothing.
        if (_body == null || !GodotObject.IsInstanceValid(_body))
            return;

        Node3D? model = _body.GetNodeOrNull<Node3D>(_body.ModelPath);
        if (model == null)
            return;

        PlayerVitals? vitals = _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // If the Vitals node is missing, the target is 0 and the look dries out. As an example, a
        // meter of 40 gives sqrt(0.5) ≈ 0.71, and any meter from 80 up already gives 1.
        float target = vitals != null ? Look(vitals.CurrentWetness) : 0.0f;

        // The look takes the water in faster than it sheds it
        float rate = (float)delta;
        // The look rises at 0.9 a second and falls at 0.2, so going from dry to full takes about
        // 1.1 s and going from full down to DryBelow takes about 4.9 s.
        _shown = target > _shown
            ? Mathf.MoveToward(_shown, target, rate * 0.9f)
            : Mathf.MoveToward(_shown, target, rate * 0.2f);

        // Below DryBelow the overlays come off, but the materials are kept, so the next Cover
        // reuses them.
        if (_shown < DryBelow)
        {
            if (_covered.Count > 0)
                Uncover();
            return;
        }

        // Re-read now and then: gear put on since the last look
        // stays dry otherwise
        _rescan -= rate;
        // While nothing is covered, Cover runs every frame instead of every half second. This
        // means a failed shader load, or a model with no meshes yet, is tried again on the next
        // frame.
        if (_rescan <= 0.0f || _covered.Count == 0)
        {
            _rescan = RescanEvery;
            Cover(model);
        }

        // Leaving the parameter set lets a re-clothed mesh wear it the same
        // frame without a rescan first
        _cloth?.SetShaderParameter(ParamWetness, _shown);
        _skin?.SetShaderParameter(ParamWetness, _shown);
        _hair?.SetShaderParameter(ParamWetness, _shown);
        _hard?.SetShaderParameter(ParamWetness, _shown);
    }

    /// <summary>
    /// Clears the overlays so meshes don't keep wearing this node's materials after it leaves the
    /// tree.
    /// </summary>
    public override void _ExitTree() => Uncover();

    // Lays the wet overlays over the model's skinned meshes and over the
    // outfit's packs.
    private void Cover(Node3D model)
    {
        // Loaded, not preloaded
        if (_cloth == null || _skin == null || _hair == null || _hard == null)
        {
            // Reuse shares one cached shader resource across every WetLook. If the shader is
            // missing, Cover returns with nothing covered and the materials still unbuilt.
            Shader? shader = ResourceLoader.Load<Shader>(
                ShaderPath,
                null,
                ResourceLoader.CacheMode.Reuse
            );
            if (shader == null)
                return;

            // Only these four materials are built. MaterialFor gives every other kind, Fur
            // included, the cloth one.
            _cloth = CreateMaterial(shader, SurfaceKind.Cloth);
            _skin = CreateMaterial(shader, SurfaceKind.Skin);
            _hair = CreateMaterial(shader, SurfaceKind.Hair);
            _hard = CreateMaterial(shader, SurfaceKind.Hard);
        }

        // Drop anything freed since the last look, or Uncover would
        // touch a dead node
        _covered.RemoveWhere(mesh => !GodotObject.IsInstanceValid(mesh));

        // The outfit's body mesh is skin; every other skinned mesh goes by
        // its name
        Outfit? dressed = Outfit.For(model);
        // FindChild searches recursively with owned set to false, so a body mesh added at runtime
        // without an owner is still found. With no outfit, body is null and no mesh is classed as
        // skin.
        MeshInstance3D? body = dressed != null
            ? model.FindChild(dressed.Body, true, false) as MeshInstance3D
            : null;

        foreach (MeshInstance3D mesh in Skinned(model))
        {
            ShaderMaterial material = MaterialFor(ClassifyHumanoidMesh(mesh, body));
            ApplyOverlay(mesh, material);
        }

        // The outfit's packs: opaque unlit meshes wear the cloth material,
        // the rest the hard one
        if (dressed != null)
        {
            foreach (Node3D pack in dressed.Packs)
            {
                if (!GodotObject.IsInstanceValid(pack))
                    continue;
                foreach (MeshInstance3D mesh in NonSkinnedOpaque(pack))
                {
                    bool opaqueUnlit = IsOpaqueUnlitMesh(mesh);
                    // Meshes with custom shaders pass NonSkinnedOpaque, which counts them in, but
                    // fail this check, which skips them, so they wear the hard material.
                    ApplyOverlay(mesh, opaqueUnlit ? _cloth : _hard);
                }
            }
        }
    }

    // Yield to a mesh's own work: an overlay this class didn't itself lay
    // down is somebody else's paint and stays.
    private void ApplyOverlay(MeshInstance3D mesh, ShaderMaterial want)
    {
        // An overlay from elsewhere is neither replaced nor added to _covered, so Uncover never
        // clears it.
        if (
            mesh.MaterialOverlay is Material existing
            && !IsOurs(existing)
        )
            return;
        _covered.Add(mesh);
        // A rescan over meshes that already wear this overlay changes nothing.
        if (!ReferenceEquals(mesh.MaterialOverlay, want))
            mesh.MaterialOverlay = want;
    }

    // Which overlay a classified mesh wears
    private ShaderMaterial? MaterialFor(SurfaceKind kind)
        => kind switch
        {
            SurfaceKind.Skin => _skin,
            SurfaceKind.Hair => _hair,
            SurfaceKind.Hard => _hard,
            _ => _cloth,
        };

    // Is this overlay one of this class's own?
    private bool IsOurs(Material material)
        => ReferenceEquals(material, _cloth)
        || ReferenceEquals(material, _skin)
        || ReferenceEquals(material, _hair)
        || ReferenceEquals(material, _hard);

    // Step out of the rain and the meshes go back to what they were,
    // nothing left stamped over them
    private void Uncover()
    {
        foreach (MeshInstance3D mesh in _covered)
        {
            if (!GodotObject.IsInstanceValid(mesh))
                continue;
            // Only overlays that are still ours get cleared. An overlay that something else has
            // set since the last look stays.
            if (mesh.MaterialOverlay is Material overlay && IsOurs(overlay))
                mesh.MaterialOverlay = null;
        }
        // The set is emptied even of freed meshes skipped above, so the next Cover starts from
        // nothing.
        _covered.Clear();
    }

    // Every visible skinned mesh in the model, except the eyes
    private static IEnumerable<MeshInstance3D> Skinned(Node node)
    {
        // Only this node's own Visible flag is read, and its children are searched either way. The
        // "Eyes" suffix check is case-sensitive.
        if (node is MeshInstance3D mesh
            && mesh.Visible
            && mesh.Skin != null
            && !mesh.Name.ToString().EndsWith("Eyes", System.StringComparison.Ordinal))
            yield return mesh;

        foreach (Node child in node.GetChildren())
            foreach (MeshInstance3D found in Skinned(child))
                yield return found;
    }

    // Every visible mesh with a mesh resource that is opaque and unlit,
    // custom shaders counted in
    private static IEnumerable<MeshInstance3D> NonSkinnedOpaque(Node node)
    {
        if (node is MeshInstance3D mesh
            && mesh.Visible
            && mesh.Mesh != null
            && IsOpaqueUnlitMesh(mesh, false))
            yield return mesh;

        foreach (Node child in node.GetChildren())
            foreach (MeshInstance3D found in NonSkinnedOpaque(child))
                yield return found;
    }

    // Whether a mesh's surfaces are opaque and carry no plain colour
    // emission; custom shaders count only when not skipped
    public static bool IsOpaqueUnlitMesh(MeshInstance3D mesh, bool skipCustomShaders = true)
    {
        // A mesh with no resource or no surfaces never qualifies.
        if (mesh.Mesh == null || mesh.Mesh.GetSurfaceCount() == 0)
            return false;

        // An override material overrides every surface at draw time;
        // eligibility reads the same material the rasteriser will use
        if (mesh.MaterialOverride is BaseMaterial3D overrideMaterial)
            return IsOpaqueSurface(overrideMaterial)
                && (!overrideMaterial.EmissionEnabled || overrideMaterial.EmissionTexture != null);

        // A custom-shader override passes only when custom shaders are not skipped, and its
        // surfaces are not looked at.
        if (mesh.MaterialOverride is ShaderMaterial)
            return !skipCustomShaders;

        bool anyEmits = false;
        bool anyCustomShader = false;
        for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
        {
            // A surface with no material, or a material of another kind, neither counts toward nor
            // rejects the mesh.
            Material? material = mesh.GetActiveMaterial(surface);
            if (material is BaseMaterial3D basic)
            {
                // A single see-through surface rejects the whole mesh.
                if (!IsOpaqueSurface(basic))
                    return false;
                // A surface counts when its emission is off or comes from a texture, and one such
                // surface is enough.
                if (!basic.EmissionEnabled || basic.EmissionTexture != null)
                    anyEmits = true;
            }
            else if (material is ShaderMaterial)
            {
                anyCustomShader = true;
            }
        }
        return anyEmits || (!skipCustomShaders && anyCustomShader);
    }

    /// <summary>
    /// Alpha scissor cuts pixels rather than blending them, so it counts as opaque.
    /// </summary>
    private static bool IsOpaqueSurface(BaseMaterial3D mat)
        => mat.Transparency == BaseMaterial3D.TransparencyEnum.Disabled
        || mat.Transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor;
}
