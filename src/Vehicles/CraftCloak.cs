/*
 * Installs a cloak shader on the surfaces of meshes named Hull or Sensors under a model, then
 * drives it each frame. Build must run first: it loads the shader, walks the tree and makes one
 * ShaderMaterial for each StandardMaterial3D surface, remembering the override that was there
 * before. Step moves Level toward 0 or 1, swaps the cloak materials in once Level leaves zero and
 * out again when it returns, turns shadow casting off and on around the midpoint, and pushes the
 * source material's values into each cloak material. If the shader fails to load, nothing is
 * collected and Step only advances the clock and the level.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The cloaking panel swap. The real model's hull / sensor skins get the
/// refractive shader installed as a surface override, built from their own
/// materials, nothing mirrored or rebuilt. Level moves linearly toward its
/// target, taking the given number of seconds for a full swing.
/// </summary>
internal sealed class CraftCloak
{
    private const string ShaderPath = "res://Assets/Shaders/Fx/IrrblossCloak.gdshader";

    private readonly List<Skin> _skins = new();
    private readonly List<MeshInstance3D> _meshes = new();
    private bool _swapped;
    private bool _shadowsOff;
    private float _clock;

    /// <summary>The same set the cloak shader re-weights, exposed so a second
    /// effect can ride the same surfaces without re-walking the tree.</summary>
    public IReadOnlyList<MeshInstance3D> Skins => _meshes;

    public float Level { get; private set; }
    public bool ShadowsOff => _shadowsOff;

    private static bool IsSkin(string name) => name is "Hull" or "Sensors";

    public void Build(Node3D model)
    {
        var shader = ResourceLoader.Load<Shader>(ShaderPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (shader == null)
        {
            GD.PrintErr($"[Craft] {ShaderPath} did not load; the cloak will do nothing.");
            return;
        }
        Collect(model, shader);
    }

    private void Collect(Node node, Shader shader)
    {
        // The children are walked further down whether or not this node matches, so skins nested
        // under other skins are found too.
        if (node is MeshInstance3D mi && mi.Mesh != null && IsSkin(mi.Name!.ToString()))
        {
            _meshes.Add(mi);
            for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
            {
                var authored = mi.GetSurfaceOverrideMaterial(i);
                // Restore keeps the authored override even when it is null, so swapping back
                // clears the override and the mesh's own material shows again.
                var source = authored ?? mi.Mesh.SurfaceGetMaterial(i);
                // Surfaces with any other material type are never cloaked, but the mesh stays in
                // _meshes and still has its shadows toggled.
                if (source is not StandardMaterial3D source3D)
                {
                    continue;
                }
                var cloak = new ShaderMaterial { Shader = shader };
                if (source3D.AlbedoTexture is Texture2D albedo)
                {
                    cloak.SetShaderParameter("base_tex", albedo);
                }
                if (source3D.EmissionTexture is Texture2D emission)
                {
                    cloak.SetShaderParameter("emit_tex", emission);
                }
                _skins.Add(new Skin { Mesh = mi, Surface = i, Source = source3D, Restore = authored, Cloak = cloak });
            }
        }
        foreach (Node child in node.GetChildren())
        {
            Collect(child, shader);
        }
    }

    /// <summary>
    /// Body is the craft's world transform; its inverse goes to the shader as
    /// to_craft, placing world directions into craft space.
    /// </summary>
    public void Step(float dt, bool on, float agitation, Transform3D body, float seconds)
    {
        _clock += dt;
        // Each call moves Level by dt / seconds; with seconds = 2 and dt = 0.016, that is 0.008
        // per frame, or 125 frames for a full swing.
        Level = Mathf.MoveToward(Level, on ? 1f : 0f, dt / seconds);

        bool swapped = Level > 0.0005f;
        if (swapped != _swapped)
        {
            Swap(swapped);
        }
        if (!_swapped)
        {
            return;
        }
        // The 0.55 and 0.45 thresholds leave a gap, so a Level hovering near 0.5 does not flicker
        // the shadows on and off.
        if (!_shadowsOff && Level > 0.55f)
        {
            SetShadows(false);
        }
        else if (_shadowsOff && Level < 0.45f)
        {
            SetShadows(true);
        }

        var toCraft = body.AffineInverse();
        foreach (var skin in _skins)
        {
            var shader = skin.Cloak;
            var source = skin.Source;
            // The source values are read again on every call, so runtime changes to the original
            // material carry through to the cloak.
            shader.SetShaderParameter("base_col", source.AlbedoColor);
            shader.SetShaderParameter("base_metallic", source.Metallic);
            shader.SetShaderParameter("base_rough", source.Roughness);
            shader.SetShaderParameter("emit_col", source.Emission);
            shader.SetShaderParameter("emit_energy", source.EmissionEnabled ? source.EmissionEnergyMultiplier : 0f);
            shader.SetShaderParameter("level", Level);
            shader.SetShaderParameter("clock", _clock);
            shader.SetShaderParameter("agitation", agitation);
            shader.SetShaderParameter("to_craft", toCraft);
        }
    }

    private void Swap(bool cloak)
    {
        _swapped = cloak;
        foreach (var skin in _skins)
        {
            skin.Mesh.SetSurfaceOverrideMaterial(skin.Surface, cloak ? skin.Cloak : skin.Restore);
        }
        // Level can fall from above 0.55 to zero in one step, and Step returns before its shadow
        // check, so shadows are restored here.
        if (!cloak)
        {
            SetShadows(true);
        }
    }

    private void SetShadows(bool on)
    {
        _shadowsOff = !on;
        var setting = on ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        foreach (var mesh in _meshes)
        {
            mesh.CastShadow = setting;
        }
    }

    /// <summary>
    /// One entry per cloaked surface, pairing its cloak material with what to put back.
    /// </summary>
    private sealed class Skin
    {
        public required MeshInstance3D Mesh;
        public required int Surface;
        public required StandardMaterial3D Source;
        public required Material? Restore;
        public required ShaderMaterial Cloak;
    }
}
