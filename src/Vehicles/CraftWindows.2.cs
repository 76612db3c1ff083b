/*
 * Hides four named screen nodes in a model and turns its cabin walls and ceiling into
 * shader-driven glass. Build runs once against the model: it hides the screens, finds the Cabin
 * mesh, and gives each surface whose material is named IR_Wall or IR_Ceil its own ShaderMaterial
 * over one shared shader. Step is then called each frame, advancing a clock and pushing it and the
 * current power into every material. Low power reads as a near-opaque dark room, and rising power
 * fades it to clear glass with a faint hex lattice.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The cabin skin: the shield that reads as glass when it holds and as darkness the instant it doesn't,
/// and the four screens that are hidden.
/// </summary>
internal sealed class CraftWindows
{
    /// <summary>
    /// Power below 0.05 gives alpha 0.97 in the dead colour, and power above 0.45 caps alpha at
    /// 0.12. The dome flag switches the lattice from a flat xz projection to a wrap around the
    /// vertical axis.
    /// </summary>
    private const string GlassShader = @"shader_type spatial;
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
    private static readonly string[] Screens = ["Screen_Front", "Screen_Right", "Screen_Left", "Screen_Aft"];
    /// <summary>
    /// Static, so every instance reuses one Shader, created on the first Build that reaches the
    /// cabin.
    /// </summary>
    private static Shader? _shader;

    /// <summary>
    /// One material per converted surface. It stays empty if Build found none, and then Step only
    /// advances the clock.
    /// </summary>
    private readonly List<ShaderMaterial> _glass = new();
    /// <summary>
    /// Seconds accumulated across Step calls, driving the shader's pulse and cell flares.
    /// </summary>
    private float _clock;

    public void Build(Node3D model)
    {
        // The machine's cockpit screens are hidden: an instrument flicking behind glass does not belong
        // behind this one.
        foreach (string name in Screens)
            if (model.FindChild(name, recursive: true, owned: false) is Node3D screen) screen.Visible = false;

        if (model.FindChild("Cabin", recursive: true, owned: false) is not MeshInstance3D cabin
            || cabin.Mesh is not { } cabinMesh)
        {
            GD.PrintErr("[Craft] the model has no Cabin mesh; the cabin will not be clear.");
            return;
        }

        _shader ??= new Shader { Code = GlassShader };
        for (int s = 0; s < cabinMesh.GetSurfaceCount(); s++)
        {
            // A surface with no material gets an empty name and so is skipped below.
            string surface = cabinMesh.SurfaceGetMaterial(s)?.ResourceName ?? string.Empty;

            // Walls and ceiling only: the floor is the deck underfoot and keeps its own material.
            if (surface != "IR_Wall" && surface != "IR_Ceil") continue;

            var glass = new ShaderMaterial { Shader = _shader };
            // The ceiling gets the flat dome mapping, and walls get the wrapped one.
            glass.SetShaderParameter("dome", surface == "IR_Ceil");
            // The override is set on this instance, leaving the mesh resource's own materials as
            // they were.
            cabin.SetSurfaceOverrideMaterial(s, glass);
            _glass.Add(glass);
        }

        if (_glass.Count == 0)
            GD.PrintErr("[Craft] no wall or ceiling surface found in the Cabin mesh; the cabin will not be clear.");
    }

    public void Step(float dt, float power)
    {
        _clock += dt;
        foreach (var glass in _glass)
        {
            // Power is passed unclamped; the shader's smoothstep saturates it at both ends.
            glass.SetShaderParameter("power", power);
            glass.SetShaderParameter("clock", _clock);
        }
    }
}
