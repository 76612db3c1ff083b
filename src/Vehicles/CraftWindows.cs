using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The cabin all round: the screens taken off, the walls and ceiling made clear,
/// and the whole thing lighting up with the field.
/// </summary>
internal sealed class CraftWindows
{
    /// <summary>
    /// Compiled from GlassShader once and shared by every CraftWindows.
    /// </summary>
    private static Shader _shader;

    private readonly List<ShaderMaterial> _glass = new();
    private float _clock;
    static readonly string[] Screens = { "Screen_Front", "Screen_Right", "Screen_Left", "Screen_Aft" };

    /// <summary>
    /// Hides the opaque screen planes and puts the glass over the Cabin surfaces whose
    /// materials are named for a wall (IR_Wall) or the ceiling (IR_Ceil).
    /// </summary>
    public void Build(Node3D model)
    {
        foreach (var name in Screens)
            if (model.FindChild(name, true, false) is Node3D screen) screen.Visible = false;

        if (!(model.FindChild("Cabin", true, false) is MeshInstance3D cabin && cabin.Mesh is Mesh mesh))
        { GD.PrintErr("[Craft] the model has no Cabin mesh; the cabin will not be clear."); return; }

        _shader ??= new Shader { Code = GlassShader };

        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            // The material name, not the slot number.
            string material = ((Resource)mesh.SurfaceGetMaterial(s))?.ResourceName ?? string.Empty;
            // Ceiling surfaces get the dome mapping, flat across x and z. Walls are wrapped by
            // angle around the vertical axis.
            bool dome;
            // Only wall and ceiling surfaces become glass; the ceiling is mapped as a dome.
            if (material != "IR_Wall") { if (material != "IR_Ceil") continue; dome = true;  }
            else dome = false;

            // One material per surface, so each keeps its own `dome` setting.
            var m = new ShaderMaterial { Shader = _shader };
            m.SetShaderParameter("dome", dome);
            // The override sits on this instance, so the mesh resource and other instances keep
            // their materials.
            cabin.SetSurfaceOverrideMaterial(s, m);
            // Kept so Step can feed every glass surface.
            _glass.Add(m);
        }

        // A Cabin mesh with neither surface stays solid.
        if (_glass.Count == 0) GD.PrintErr("[Craft] no wall or ceiling surface found in the Cabin mesh; the cabin will not be clear.");
    }

    /// <summary>
    /// Advances the lattice and shows <paramref name="power"/> — the field's own 0..1, so
    /// the glass lights up as the cabin comes up rather than on its own timer.
    /// </summary>
    public void Step(float dt, float power)
    {
        // Grows without reset. It drives the pulse and the flare pattern, which reshuffles about
        // 1.2 times a second.
        _clock += dt;
        foreach (var m in _glass)
        {
            // The shader clears the glass between power 0.05 and 0.45. Below 0.05 it is dark at
            // 0.97 alpha.
            m.SetShaderParameter("power", power);
            m.SetShaderParameter("clock", _clock);
        }
    }

    /// <summary>
    /// Unshaded clear glass with a faint hexagonal lattice, fading in with the field's
    /// power; with no power the cabin reads as a solid dark room.
    ///
    /// <c>cull_disabled</c> because the glass is seen from both sides — the pilot from
    /// inside, everyone else from outside.
    /// </summary>
    const string GlassShader = @"shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled, blend_mix;

uniform bool dome = false;
uniform float power = 0.0;
uniform float clock = 0.0;
uniform vec3 tint : source_color = vec3(0.45, 0.95, 1.0);
uniform vec3 dead : source_color = vec3(0.035, 0.04, 0.05);

varying vec3 v_local;

float hash31(vec3 p) {
    p = fract(p * 0.1031);
    p += dot(p, p.zyx + 31.32);
    return fract((p.x + p.y) * p.z);
}

// A hexagonal tiling: x is the distance in from the nearest cell edge, yz the cell's id.
vec3 hexcell(vec2 uv) {
    vec2 r = vec2(1.0, 1.7320508);
    vec2 h = r * 0.5;
    vec2 a = mod(uv, r) - h;
    vec2 b = mod(uv - h, r) - h;
    vec2 gv = dot(a, a) < dot(b, b) ? a : b;
    vec2 id = uv - gv;
    float d = max(dot(abs(gv), vec2(0.5, 0.8660254)), abs(gv.x));
    return vec3(0.5 - d, id);
}

void vertex() {
    v_local = VERTEX;
}

void fragment() {
    vec2 uv = dome
        ? v_local.xz * 2.2
        : vec2(atan(v_local.x, v_local.z) * 4.0, v_local.y * 2.2);
    vec3 hx = hexcell(uv);
    float seam = 1.0 - smoothstep(0.0, 0.018, hx.x);
    float pulse = 0.5 + 0.5 * sin(clock * 1.6 - length(v_local.xz) * 2.0);
    float flare = smoothstep(0.97, 1.0, hash31(vec3(hx.yz, floor(clock * 1.2))));
    float rim = pow(1.0 - clamp(abs(dot(normalize(NORMAL), normalize(VIEW))), 0.0, 1.0), 2.0);

    // Clear glass with a trace of lattice in it, rising with the field; a dead cabin is a solid dark room.
    // The lines are only enough to read the glass by: the view through it is the point.
    float up = smoothstep(0.05, 0.45, power);
    float lattice = seam * (0.025 + 0.03 * pulse) + flare * 0.03 + rim * 0.015;
    ALBEDO = mix(dead, tint, up);
    ALPHA = mix(0.97, clamp(lattice, 0.0, 0.12), up);
}";
}
