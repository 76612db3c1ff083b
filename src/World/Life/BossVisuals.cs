/*
 * Builds and drives the visual side of boss fights in Godot: inline shader sources are compiled on
 * first use into shared static Shader objects, and every effect gets its own ShaderMaterial.
 * AttachBossAura puts a rim-glow overlay on a boss or elite model and adds a light for bosses.
 * UpdateBossAura then retunes that overlay and light each frame from the AnimalRecord's phase and
 * current move, and BossTelegraphNode reads the same record every frame to show a ground ring or
 * charge lane. PlayEventFx and the Spawn methods add short-lived nodes that age in _Process and
 * QueueFree themselves. Acid pools are returned unparented and end at their duration or shortly
 * after BeginFade; the record is only ever read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Shader-driven visual treatment for Warden bosses and their telegraph fx.
/// </summary>
public static partial class BossVisuals
{
    /// <summary>
    /// Same value as AcidGlobNode.Gravity, which bends the drawn glob's arc. Keep the two equal, or
    /// an arc computed with one will not match the glob drawn with the other.
    /// </summary>
    public const float AcidGravity = 15.0f;

    // Governed seafloor puddles: quad must stay inside disc r<=0.86 so soft edge never clips square borders.
    internal const float AcidPoolQuadScale = 2.7f;
    /// <summary>
    /// In the pool shader the edge is spread times a value clamped to 0.54..0.86. AcidPoolNode
    /// never passes a spread above 1, so the soft fill ends at UV radius 0.86 at most, inside the
    /// quad's ±1 border. Because the quad side is 2.7 times the pool radius (half-width 1.35r), the
    /// visible puddle reaches at most about 0.86 × 1.35 ≈ 1.16 times the radius from its centre.
    /// </summary>
    internal const float AcidPoolMaxUvRadius = 0.86f;

    /// <summary>Small per-pool height lift above the ground so overlapping pools do not z-fight.</summary>
    internal static float AcidPoolYOffset(int id) =>
        0.024f + (Math.Abs(id) % 19) * 0.0016f;

    private static readonly Dictionary<WardenArchetype, ShaderMaterial> ArchetypeGlows =
        new Dictionary<WardenArchetype, ShaderMaterial>();

    /// <summary>
    /// Each cached shader is compiled from its source string the first time any method or node
    /// needs it, then reused by every later material. Per-instance looks come only from uniforms
    /// set on each ShaderMaterial, so one compiled Shader serves all bosses and effects.
    /// </summary>
    private static Shader _glowShader;
    private static Shader _acidPoolShader;
    private static Shader _acidGlobShader;
    private static Shader _ringShader;

    /// <summary>
    /// Additive and unshaded, with no depth writes, so it only brightens what lies behind it. The
    /// rim term is (1 - N·V)^1.9: 0 where a face looks straight at the camera and 1 at silhouettes.
    /// Albedo therefore runs from 0.12 to 1.07 times glow_color. The pulse factor swings between
    /// 0.6 and 1.0 at pulse_speed radians per second, and everything is scaled by intensity.
    /// </summary>
    private const string BossGlowShaderCode = @"shader_type spatial;
render_mode blend_add, unshaded, cull_back, depth_draw_never;

uniform vec3 glow_color : source_color = vec3(1.0, 0.36, 0.08);
uniform float intensity = 1.0;
uniform float pulse_speed = 2.2;

void fragment()
{
    float rim = pow(1.0 - clamp(dot(normalize(NORMAL), normalize(VIEW)), 0.0, 1.0), 1.9);
    float pulse = 0.80 + 0.20 * sin(TIME * pulse_speed);
    ALBEDO = glow_color * (0.12 + 0.95 * rim) * pulse * intensity;
}";

    // =======================================================================
    // Acid pool shader: mottled bile, swirling veins, bubbles, soft puddle
    // edge; emission keeps pools bright.
    // =======================================================================
    internal const string AcidPoolShaderCode = @"shader_type spatial;
render_mode blend_mix, cull_disabled, depth_draw_never;

uniform float seed_offset = 0.0;
uniform float opacity = 1.0;
uniform float spread = 1.0;

varying vec3 world_pos;

float hash21(vec2 p) {
    p = fract(p * vec2(127.1, 311.7));
    p += dot(p, p + 34.5);
    return fract(p.x * p.y);
}

vec2 hash22(vec2 p) {
    float n = hash21(p);
    return vec2(n, hash21(p + n + 19.19));
}

float noise(vec2 p) {
    vec2 i = floor(p);
    vec2 f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    float a = hash21(i);
    float b = hash21(i + vec2(1.0, 0.0));
    float c = hash21(i + vec2(0.0, 1.0));
    float d = hash21(i + vec2(1.0, 1.0));
    return mix(mix(a, b, f.x), mix(c, d, f.x), f.y);
}

float fbm(vec2 p) {
    float v = 0.0;
    float a = 0.5;
    mat2 rot = mat2(vec2(0.8, 0.6), vec2(-0.6, 0.8));
    for (int i = 0; i < 3; i++) {
        v += a * noise(p);
        p = rot * p * 2.03 + vec2(17.1, 31.7);
        a *= 0.5;
    }
    return v;
}

// Jittered 3x3 Voronoi bubbles in continuous world XZ: zero square-grid seams.
vec2 acid_bubbles(vec2 p, float t) {
    vec2 g = floor(p);
    vec2 f = fract(p);
    float dome_acc = 0.0;
    float rim_acc = 0.0;
    for (int y = -1; y <= 1; y++) {
        for (int x = -1; x <= 1; x++) {
            vec2 o = vec2(float(x), float(y));
            vec2 cell = g + o;
            float h = hash21(cell + 7.31);
            if (h < 0.34) continue;
            vec2 rnd = hash22(cell);
            vec2 center = o + 0.16 + 0.68 * rnd;
            float d = length(f - center);
            float phase = fract(t * (0.42 + h * 0.55) + h * 6.2831);
            float max_r = 0.10 + 0.18 * hash21(cell + 41.7);
            float br = max_r * smoothstep(0.0, 0.72, phase);
            float pop_fade = 1.0 - smoothstep(0.70, 0.98, phase);
            float dome = (1.0 - smoothstep(0.0, max(br, 0.001), d)) * pop_fade;
            float ring = smoothstep(br * 0.45, br * 0.88, d)
                       * (1.0 - smoothstep(br * 0.88, br * 1.18, d)) * pop_fade;
            dome_acc = max(dome_acc, dome);
            rim_acc = max(rim_acc, ring);
        }
    }
    return vec2(dome_acc, rim_acc);
}

void vertex() {
    world_pos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}

void fragment() {
    vec2 uv = UV * 2.0 - 1.0;
    float r = length(uv);

    // Organic lobed puddle silhouette strictly bounded inside r <= 0.86 so quad borders never clip.
    float ang = atan(uv.y, uv.x);
    float lobe = 0.5 + 0.25 * sin(ang * 3.0 + seed_offset) + 0.25 * cos(ang * 5.0 - seed_offset * 1.7);
    float warp = fbm(uv * 2.6 + vec2(seed_offset, seed_offset * 0.73) + vec2(TIME * 0.12, -TIME * 0.09));
    float edge = spread * clamp(0.60 + 0.18 * warp + 0.08 * lobe, 0.54, 0.86);

    vec2 edge_dist = 1.0 - abs(uv);
    float quad_guard = smoothstep(0.0, 0.12, min(edge_dist.x, edge_dist.y));
    float fill_mask = (1.0 - smoothstep(edge - 0.20, edge, r)) * quad_guard;
    if (fill_mask < 0.005) discard;

    // Continuous world-space caustic swirl & bubbles so overlapping puddles merge seamlessly.
    vec2 wp = world_pos.xz;
    vec2 flow_warp = vec2(
        fbm(wp * 0.75 + vec2(TIME * 0.18, -TIME * 0.12)),
        fbm(wp * 0.75 + vec2(-TIME * 0.14, TIME * 0.16) + vec2(5.2, 1.3))
    );
    float swirl = fbm(wp * 1.35 + (flow_warp - 0.5) * 1.8 - vec2(TIME * 0.15, TIME * 0.10));
    float veins = smoothstep(0.46, 0.78, swirl);

    vec2 bub_big = acid_bubbles(wp * 1.20, TIME);
    vec2 bub_small = acid_bubbles(wp * 2.65 + vec2(11.3, 4.7), TIME * 1.35);
    float bubble_dome = max(bub_big.x, bub_small.x * 0.75);
    float bubble_rim = max(bub_big.y, bub_small.y * 0.85);

    float core = 1.0 - smoothstep(edge * 0.22, edge * 0.88, r);
    float rim_band = smoothstep(edge - 0.20, edge - 0.07, r) * fill_mask;

    vec3 deep_bile = vec3(0.025, 0.14, 0.02);
    vec3 mid_acid = vec3(0.16, 0.62, 0.07);
    vec3 hot_vein = vec3(0.62, 0.98, 0.18);
    vec3 bubble_pop = vec3(0.86, 1.0, 0.42);

    vec3 col = mix(deep_bile, mid_acid, clamp(swirl * 0.95 + core * 0.25, 0.0, 1.0));
    col = mix(col, hot_vein, veins * (0.45 + 0.35 * core));
    col = mix(col, deep_bile * 0.55, bubble_dome * 0.42);
    col = mix(col, bubble_pop, clamp(bubble_rim * 0.92 + bubble_dome * 0.22, 0.0, 1.0));
    col = mix(col, hot_vein * 0.85, rim_band * 0.26);

    float pulse = 0.92 + 0.08 * sin(TIME * 2.4 + swirl * 4.0);
    ALBEDO = col;
    ROUGHNESS = mix(0.12, 0.26, bubble_rim);
    SPECULAR = 0.75;
    EMISSION = col * (0.55 + 0.75 * veins + 0.95 * bubble_rim) * pulse * (0.45 + 0.55 * core);
    ALPHA = clamp(fill_mask * (0.32 + 0.60 * core + 0.18 * veins) * opacity, 0.0, 0.92);
}";

    /// <summary>
    /// The vertex stage assumes the 0.2-radius sphere built by AcidGlobNode, so p.z / 0.20 maps the
    /// mesh to nz in -1..1. The back half (nz &gt; 0) narrows from 1.06 to 0.24 of its width and
    /// stretches by 1 + 1.45 × tail_stretch; at tail_stretch 1 that is 2.45 times. The front is
    /// squashed to 0.92. Surface wobble grows from 0.018 at the nose to 0.048 toward the tail, and
    /// only the tail sways sideways. Emission is at least 1.25 times the colour, so the glob stays
    /// bright in shade.
    /// </summary>
    internal const string AcidGlobShaderCode = @"shader_type spatial;
render_mode cull_back, specular_schlick_ggx;

uniform float seed_offset = 0.0;
uniform float tail_stretch = 1.0;

varying vec3 local_pos;
varying float tail_factor;

void vertex() {
    // Mesh is oriented with -Z forward (nose) and +Z backward (trailing liquid tail).
    vec3 p = VERTEX;
    float nz = clamp(p.z / 0.20, -1.0, 1.0);
    float aft = max(nz, 0.0);
    tail_factor = aft;

    // Teardrop bolus: slightly blunt wet nose, tapered elongated trailing tail.
    float radial_taper = mix(1.06, 0.24, pow(aft, 1.25));
    p.xy *= radial_taper;
    p.z = nz < 0.0 ? p.z * 0.92 : p.z * (1.0 + tail_stretch * 1.45);

    // Churning viscous liquid surface waves + gentle whip along the trailing tail.
    float t = TIME * 9.5 + seed_offset;
    float w1 = sin(p.x * 16.0 + t) * cos(p.y * 15.0 - t * 0.85) * sin(p.z * 11.0 + t * 1.15);
    float w2 = sin((p.x + p.y) * 23.0 - t * 1.4 + seed_offset);
    float wobble_amp = mix(0.018, 0.048, smoothstep(-0.7, 0.85, nz));
    p += NORMAL * (w1 * wobble_amp + w2 * wobble_amp * 0.45);

    p.x += sin(t * 1.4 + aft * 4.5 + seed_offset) * 0.036 * aft;
    p.y += cos(t * 1.25 + aft * 4.0 - seed_offset) * 0.036 * aft;

    VERTEX = p;
    local_pos = p;
}

void fragment() {
    float t = TIME * 4.5 + seed_offset;
    float s1 = sin(local_pos.x * 14.0 + local_pos.z * 10.0 + t)
             * cos(local_pos.y * 13.0 - local_pos.z * 9.0 - t * 0.7);
    float s2 = sin((local_pos.x - local_pos.y) * 21.0 + t * 1.3);
    float vein = smoothstep(0.10, 0.75, 0.5 + 0.35 * s1 + 0.25 * s2);

    float fresnel = pow(1.0 - clamp(dot(normalize(NORMAL), normalize(VIEW)), 0.0, 1.0), 2.1);
    vec3 core_col = vec3(0.05, 0.28, 0.04);
    vec3 bile_col = vec3(0.28, 0.88, 0.12);
    vec3 hot_col = vec3(0.76, 1.0, 0.30);

    vec3 col = mix(core_col, bile_col, vein);
    col = mix(col, hot_col, clamp(fresnel * 0.80 + (1.0 - tail_factor) * 0.22 * vein, 0.0, 1.0));

    ALBEDO = col;
    ROUGHNESS = 0.08;
    SPECULAR = 0.85;
    EMISSION = col * (1.25 + 1.35 * fresnel + 0.85 * vein);
}";

    /// <summary>
    /// UVs are remapped to -1..1, so r is the distance from the plane's centre. For inner_edge
    /// 0.72, pixels below r 0.468 or beyond 1 are discarded. The band ramps in from 0.54 to 0.72,
    /// stays full to 0.88, and fades out by 1.0. Output is additive, pulses between 0.7 and 1.0 at
    /// 10 rad/s, and is scaled by opacity.
    /// </summary>
    private const string RingShaderCode = @"shader_type spatial;
render_mode blend_add, unshaded, cull_disabled, depth_draw_never;

uniform vec3 ring_color : source_color = vec3(1.0, 0.45, 0.12);
uniform float opacity = 0.85;
uniform float inner_edge = 0.72;

void fragment() {
    vec2 uv = UV * 2.0 - 1.0;
    float r = length(uv);
    if (r > 1.0 || r < inner_edge * 0.65) discard;
    float outer = 1.0 - smoothstep(0.88, 1.0, r);
    float inner = smoothstep(inner_edge * 0.75, inner_edge, r);
    float band = outer * inner;
    float pulse = 0.85 + 0.15 * sin(TIME * 10.0);
    ALBEDO = ring_color * pulse * 1.4;
    ALPHA = band * opacity;
}";

    /// <summary>Rim-glow overlay material tinted by the archetype's theme.</summary>
    public static ShaderMaterial CreateBossGlow(WardenArchetype archetype, bool subtleElite = false)
    {
        // Built on the first call only; every glow material after that shares this Shader.
        if (_glowShader == null)
            _glowShader = new Shader { Code = BossGlowShaderCode };

        BossTheme t = BossSpecs.ThemeOf(archetype);
        // A new material on each call, so each model gets its own uniforms and UpdateBossAura can
        // change one boss without touching another.
        var mat = new ShaderMaterial { Shader = _glowShader };
        mat.SetShaderParameter(Interned.Name("glow_color"), new Vector3(t.Glow.R, t.Glow.G, t.Glow.B));
        // Elites (subtleElite) get a dimmer, slower glow: intensity 0.45 and pulse 1.8, against
        // 1.0 and 2.4 for bosses.
        mat.SetShaderParameter(Interned.Name("intensity"), subtleElite ? 0.45f : 1.0f);
        mat.SetShaderParameter(Interned.Name("pulse_speed"), subtleElite ? 1.8f : 2.4f);
        return mat;
    }

    public static void AttachBossAura(Animal body, Node3D model, float height, WardenArchetype archetype, bool isBoss)
    {
        BossTheme t = BossSpecs.ThemeOf(archetype);
        // A single material serves as the overlay on every MeshInstance3D found under the model at
        // this moment, recursively and including unowned nodes. Meshes added later get no glow,
        // and UpdateBossAura's per-mesh writes all land on this one shared material.
        ShaderMaterial mat = CreateBossGlow(archetype, subtleElite: !isBoss);

        // Aura shell: an overlay on every mesh, so the model's own materials stay untouched.
        foreach (MeshInstance3D mi in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
            mi.MaterialOverlay = mat;

        // Only the top Warden carries a point light (updated in UpdateBossAura).
        if (isBoss)
        {
            // These starting values last only until the first UpdateBossAura call, which sets
            // colour, energy and range again.
            var spirit = new OmniLight3D
            {
                Name = "BossLight",
                Position = new Vector3(0, height * 0.6f, 0),
                LightColor = t.Light,
                LightEnergy = 2.2f,
                OmniRange = 11.5f,
                OmniAttenuation = 1.4f,
                ShadowEnabled = false,
            };
            // The light goes on the body, not the model, and is found again by the name
            // "BossLight" in UpdateBossAura. Renaming it here stops the per-frame updates.
            body.AddChild(spirit);
        }
    }

    /// <summary>Per-frame glow and light update from boss phase and current move.</summary>
    public static void UpdateBossAura(Animal body, Node3D model, AnimalRecord record)
    {
        // Non-boss records (elites) leave here, so their subtle overlay keeps the values
        // CreateBossGlow gave it. In headless runs no visuals are touched.
        if (!record.IsBoss || LaunchOptions.Headless)
            return;

        BossTheme theme = BossSpecs.ThemeOf(record.BossArchetype);
        // The windup moves plus PhaseRoar count as enraged. WallStun is tested separately, and the
        // stunned branches below are checked before enraged.
        bool enraged = record.BossMove is BossAction.StompWindup
            or BossAction.SmashWindup
            or BossAction.PhaseRoar
            or BossAction.ChargeWindup
            or BossAction.AcidWindup;
        bool stunned = record.BossMove == BossAction.WallStun;
        // Phase is floored at 1, so phase 0 or below behaves like phase 1. Phase 1 gives 1.0,
        // phase 2 gives 1.45 and phase 3 gives 1.9.
        float phaseBoost = 1.0f + (Math.Max(1, record.BossPhase) - 1) * 0.45f;

        // Stunned is always 0.35. Enraged multiplies phaseBoost by 1.65, so phase 2 enraged gives
        // 1.45 × 1.65 ≈ 2.39. Otherwise the value is phaseBoost alone.
        float strength = stunned ? 0.35f : enraged ? phaseBoost * 1.65f : phaseBoost;
        // The calm pulse speeds up 2.2 rad/s per phase: phase 1 gives 2.2 and phase 3 gives 6.6.
        // Enraged is a fixed 9.5 and stunned a slow 1.2. Below this, the glow colour turns
        // bluish-grey when stunned and moves 35% toward warm white from phase 3 on.
        float pulse = stunned ? 1.2f : enraged ? 9.5f : 2.2f + (Math.Max(1, record.BossPhase) - 1) * 2.2f;

        // Lerp cosmic base color toward hot white-gold under phase pressure.
        Color glow = stunned
            ? new Color(0.75f, 0.78f, 0.90f, 1f)
            : record.BossPhase >= 3
                ? theme.Glow.Lerp(new Color(1.0f, 0.92f, 0.72f, 1f), 0.35f)
                : theme.Glow;

        if (model != null)
        {
            // Writes to any ShaderMaterial overlay under the model. After AttachBossAura that is
            // the one shared glow material, so each mesh rewrites the same three uniforms. The
            // null check lets callers pass no model and still update the light.
            foreach (MeshInstance3D mi in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
            {
                if (mi.MaterialOverlay is ShaderMaterial mat)
                {
                    mat.SetShaderParameter(Interned.Name("glow_color"), new Vector3(glow.R, glow.G, glow.B));
                    mat.SetShaderParameter(Interned.Name("intensity"), strength);
                    mat.SetShaderParameter(Interned.Name("pulse_speed"), pulse);
                }
            }
        }

        // Null when AttachBossAura ran with isBoss false, or has not run; the light update is then
        // skipped.
        var spirit = body.GetNodeOrNull<OmniLight3D>("BossLight");
        if (spirit != null)
        {
            spirit.LightColor = stunned ? new Color(0.7f, 0.75f, 0.9f, 1f) : theme.Light;
            // Not stunned: 2.1 × phaseBoost, plus 1.5 while enraged. Phase 2 enraged gives 2.1 ×
            // 1.45 + 1.5 = 4.545.
            spirit.LightEnergy = stunned ? 1.0f : 2.1f * phaseBoost + (enraged ? 1.5f : 0f);
            // Range grows 2.2 per phase above 1, so phase 3 gives 15.4. Phase 0 or below stays at
            // 11.
            spirit.OmniRange = 11f + Math.Max(0, record.BossPhase - 1) * 2.2f;
        }
    }

    // ---------------------------------------------------------------
    // Combat-feel event spawners (skipped when headless).
    // ---------------------------------------------------------------

    public static void SpawnShockwave(Node parent, Vector3 at, float maxRadius, Color color, float duration = 0.55f)
    {
        // Spawners do nothing headless or when the parent has been freed. IsInstanceValid also
        // returns false for a null parent.
        if (LaunchOptions.Headless || !GodotObject.IsInstanceValid(parent))
            return;
        if (_ringShader == null)
            _ringShader = new Shader { Code = RingShaderCode };

        // The ring node owns its material and frees itself once its duration ends, so callers keep
        // no handle to it.
        parent.AddChild(new ShockwaveRingNode(at, maxRadius, color, duration, _ringShader));
    }

    public static void SpawnTelegraphRing(Node parent, Vector3 at, float radius, Color color, float duration)
    {
        if (LaunchOptions.Headless || !GodotObject.IsInstanceValid(parent))
            return;
        if (_ringShader == null)
            _ringShader = new Shader { Code = RingShaderCode };

        parent.AddChild(new TelegraphRingNode(at, radius, color, duration, _ringShader));
    }

    public static void SpawnAcidGlob(Node parent, Vector3 origin, Vector3 velocity, float flightTime, float splashRadius)
    {
        if (LaunchOptions.Headless || !GodotObject.IsInstanceValid(parent))
            return;
        if (_acidGlobShader == null)
            _acidGlobShader = new Shader { Code = AcidGlobShaderCode };

        // The glob is purely visual and frees itself after landing. The caller supplies a velocity
        // and flight time that already agree with the intended landing point.
        parent.AddChild(new AcidGlobNode(origin, velocity, flightTime, splashRadius, _acidGlobShader));
    }

    /// <summary>
    /// Unlike the spawners, this returns the node without parenting it and without a headless
    /// check. The caller adds it to the tree and may call BeginFade later. Pool visuals are built
    /// in the node's own _Ready.
    /// </summary>
    public static AcidPoolNode CreateAcidPool(int id, Vector3 at, float radius, float duration)
    {
        if (_acidPoolShader == null)
            _acidPoolShader = new Shader { Code = AcidPoolShaderCode };

        return new AcidPoolNode(id, at, radius, duration, _acidPoolShader);
    }

    /// <summary>One-shot impact/roar event fx for boss moves.</summary>
    public static void PlayEventFx(
        Node parent,
        BossFxKind kind,
        Vector3 at,
        Vector3 dir,
        float radius,
        WardenArchetype archetype)
    {
        if (LaunchOptions.Headless || !GodotObject.IsInstanceValid(parent))
            return;

        BossTheme theme = BossSpecs.ThemeOf(archetype);
        // Kinds without a case produce nothing. Every case reads its colours from the archetype
        // theme or from fixed values.
        switch (kind)
        {
            case BossFxKind.PhaseShift:
                Sfx.Play(SfxCue.BossRoar, at + Vector3.Up * 2.0f, 4.0f);
                // The roar ring is at least 9 units wide even when the caller passes a smaller
                // radius.
                SpawnShockwave(parent, at, Math.Max(radius, 9f), theme.Primary, 0.75f);
                ImpactFX.Sparks(at + Vector3.Up * 1.4f, Vector3.Up, 24, 9f, 85f, 0.6f);
                ImpactFX.Shake(at, 0.45f, 32f);
                break;

            case BossFxKind.StompImpact:
                Sfx.Play(SfxCue.BossStomp, at, 3.5f);
                Sfx.Play(SfxCue.StoneCrumble, at, 1.0f);
                SpawnShockwave(parent, at, radius, theme.Primary, duration: 0.55f);
                // Dust size is radius/4 clamped to 0.9..2.2. A radius of 6 gives 1.5, and a radius
                // of 12 is capped at 2.2.
                ImpactFX.Dust(at + Vector3.Up * 0.25f, Vector3.Up, new Color(0.45f, 0.43f, 0.40f, 1f),
                    Mathf.Clamp(radius * 0.25f, 0.9f, 2.2f), 16, 1.3f, 4.5f, -0.6f, 0.55f);
                ImpactFX.Sparks(at + Vector3.Up * 0.2f, Vector3.Up, 18, 7.5f, 80f, 0.45f);
                // Shake reach grows with the stomp: max(22, 3 × radius), so a radius of 10 gives
                // 30.
                ImpactFX.Shake(at, 0.55f, Math.Max(22f, radius * 3f));
                break;

            case BossFxKind.SmashImpact:
                Sfx.Play(SfxCue.BossStomp, at, 2.5f);
                Sfx.Play(SfxCue.MetalCrash, at);
                // Smash rings use the theme's Secondary colour and at least 3.2 radius, and are
                // shorter-lived than stomp rings.
                SpawnShockwave(parent, at, Math.Max(radius, 3.2f), theme.Secondary, duration: 0.42f);
                ImpactFX.Dust(at + Vector3.Up * 0.2f, Vector3.Up, new Color(0.46f, 0.42f, 0.38f, 1f),
                    1.2f, 12, 1.0f, 3.6f, -0.6f, 0.55f);
                ImpactFX.Sparks(at + Vector3.Up * 0.3f, Vector3.Up, 14, 7f, 70f, 0.4f);
                ImpactFX.Shake(at, 0.4f, 18f);
                break;

            case BossFxKind.ChargeLaunch:
                Sfx.Play(SfxCue.BossRoar, at + Vector3.Up * 1.8f, 2.5f);
                // Dust is thrown opposite the charge direction, so it trails behind the launch.
                ImpactFX.Dust(at + Vector3.Up * 0.2f, -dir, new Color(0.5f, 0.46f, 0.40f, 1f),
                    1.0f, 10, 0.9f, 3.5f, -0.6f, 0.55f);
                ImpactFX.Shake(at, 0.22f, 16f);
                break;

            case BossFxKind.ChargeHit:
                Sfx.Play(SfxCue.MetalCrash, at + Vector3.Up * 1.0f, 2.5f);
                Sfx.Play(SfxCue.HitFlesh, at + Vector3.Up * 1.0f, 2f);
                ImpactFX.Sparks(at + Vector3.Up * 1.0f, dir, 16, 8f, 65f, 0.4f);
                ImpactFX.Shake(at, 0.65f, 18f);
                break;

            case BossFxKind.WallCrash:
                Sfx.Play(SfxCue.MetalCrash, at + Vector3.Up * 1.2f, 4.0f);
                Sfx.Play(SfxCue.StoneCrumble, at + Vector3.Up * 1.2f, 3.0f);
                // The wall ring has a fixed 5.2 radius and a fixed orange colour; the radius and
                // theme arguments are ignored for this kind.
                SpawnShockwave(parent, at, 5.2f, new Color(1f, 0.72f, 0.30f, 1f), duration: 0.5f);
                ImpactFX.Dust(at + Vector3.Up * 1.1f, -dir, new Color(0.42f, 0.40f, 0.38f, 1f),
                    1.5f, 18, 1.4f, 4.5f, -0.6f, 0.55f);
                ImpactFX.Sparks(at + Vector3.Up * 1.1f, -dir, 28, 10f, 75f, 0.55f);
                ImpactFX.Shake(at, 0.6f, 28f);
                break;

            case BossFxKind.AcidSpray:
            // Spray and lob share one muzzle effect; the glob itself comes from SpawnAcidGlob.
            case BossFxKind.AcidLob:
                Sfx.Play(SfxCue.AcidSpit, at, 2f);
                ImpactFX.Dust(at, dir, new Color(0.32f, 0.92f, 0.22f, 1f),
                    0.75f, 8, 0.65f, 3.5f, -0.6f, 0.75f);
                break;

            case BossFxKind.LeapTakeoff:
                Sfx.Play(SfxCue.BossStomp, at, 0.5f);
                ImpactFX.Dust(at + Vector3.Up * 0.15f, Vector3.Up, new Color(0.45f, 0.44f, 0.42f, 1f),
                    1.1f, 10, 0.85f, 3.0f, -0.6f, 0.55f);
                break;
        }
    }

    /// <summary>Reused cone/donut/lunge telegraph ground decal.</summary>
    public sealed partial class BossTelegraphNode : Node3D
    {
        /// <summary>
        /// Only read, never written. Each frame the decal is chosen from this record's BossMove,
        /// IsBoss, IsDead, Yaw, Size and boss tier/phase.
        /// </summary>
        private readonly AnimalRecord _record;
        private MeshInstance3D _ringMesh;
        private MeshInstance3D _laneMesh;
        private ShaderMaterial _ringMat;
        private StandardMaterial3D _laneMat;

        public BossTelegraphNode(AnimalRecord record)
        {
            Name = "BossTelegraph";
            _record = record;
        }

        public override void _Ready()
        {
            // Headless runs build nothing. _Process then sees null meshes and returns at once.
            if (LaunchOptions.Headless)
                return;

            if (_ringShader == null)
                _ringShader = new Shader { Code = RingShaderCode };

            _ringMat = new ShaderMaterial { Shader = _ringShader };
            // A 2×2 plane spans -1..1, so a Scale of (r, 1, r) puts the ring shader's r = 1 edge
            // exactly r units from the centre. The small Y lift keeps it above the ground.
            _ringMesh = new MeshInstance3D
            {
                Name = "TelegraphRing",
                Mesh = new PlaneMesh { Size = Vector2.One * 2f },
                MaterialOverride = _ringMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(0, 0.06f, 0),
                Visible = false,
            };
            AddChild(_ringMesh);

            _laneMat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
                AlbedoColor = new Color(1f, 0.28f, 0.1f, 0.42f),
            };
            // Long axis along Z, 14 units at scale 1. _Process scales Z by laneLen/14 to get the
            // shown length.
            _laneMesh = new MeshInstance3D
            {
                Name = "ChargeLane",
                Mesh = new PlaneMesh { Size = new Vector2(1.8f, 14f) },
                MaterialOverride = _laneMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false,
            };
            AddChild(_laneMesh);
        }

        public override void _Process(double delta)
        {
            // Guards both the headless case and a _Process call before _Ready has built the
            // meshes.
            if (LaunchOptions.Headless || _ringMesh == null || _laneMesh == null || _ringMat == null || _laneMat == null)
                return;

            // Dead or non-boss records hide both decals instead of freeing the node, so it can
            // show again later if the record changes.
            if (_record.IsDead || !_record.IsBoss)
            {
                _ringMesh.Visible = false;
                _laneMesh.Visible = false;
                return;
            }

            BossTheme theme = BossSpecs.ThemeOf(_record.BossArchetype);
            BossAction move = _record.BossMove;

            // Cone / donut / lunge ground decal.
            if (move is BossAction.StompWindup or BossAction.SmashWindup or BossAction.PhaseRoar)
            {
                // Stomp size comes from BossSpecs for this archetype, tier and phase. Roar uses a
                // fixed 5.5 and smash a fixed 3.4.
                float radius = move == BossAction.StompWindup
                    ? BossSpecs.StompRadiusFor(_record.BossArchetype, _record.BossTier, _record.BossPhase)
                    : move == BossAction.PhaseRoar ? 5.5f : 3.4f;

                // (-sin yaw, 0, -cos yaw) is -Z turned by yaw, taken here as the boss's facing.
                // The smash zone sits 2.2 × Size ahead; Size 1.5 puts it 3.3 units in front.
                Vector3 offset = move == BossAction.SmashWindup
                    ? new Vector3(-Mathf.Sin(_record.Yaw), 0, -Mathf.Cos(_record.Yaw)) * (2.2f * _record.Size)
                    : Vector3.Zero;

                _ringMesh.Visible = true;
                _ringMesh.Position = offset + new Vector3(0, 0.06f, 0);
                _ringMesh.Scale = new Vector3(radius, 1f, radius);
                _ringMat.SetShaderParameter(Interned.Name("ring_color"), new Vector3(theme.Primary.R, theme.Primary.G, theme.Primary.B));
                _ringMat.SetShaderParameter(Interned.Name("opacity"), 0.72f);
                // Smash uses 0.35, which discards only below r ≈ 0.23 and so shows a nearly filled
                // disc. Stomp and roar use 0.75, a thin ring.
                _ringMat.SetShaderParameter(Interned.Name("inner_edge"), move == BossAction.SmashWindup ? 0.35f : 0.75f);
                _laneMesh.Visible = false;
                return;
            }

            if (move is BossAction.ChargeWindup or BossAction.Charging)
            {
                Vector3 fwd = new Vector3(-Mathf.Sin(_record.Yaw), 0, -Mathf.Cos(_record.Yaw));
                float laneLen = move == BossAction.ChargeWindup ? 16f : 10f;
                _laneMesh.Visible = true;
                // The plane is centred at half the lane length along the facing direction, so its
                // back end starts at the boss. Windup lanes run 16 units and active charges 10.
                _laneMesh.Position = fwd * (laneLen * 0.5f) + new Vector3(0, 0.07f, 0);
                _laneMesh.Rotation = new Vector3(0, _record.Yaw, 0);
                // The 14-unit base mesh becomes 16/14 ≈ 1.14 times long during windup and 10/14 ≈
                // 0.71 while charging.
                _laneMesh.Scale = new Vector3(1f, 1f, laneLen / 14f);

                // Alpha blinks between 0.14 and 0.50 at 18 rad/s, about one blink every 0.35 s. It
                // is used only during windup; an active charge shows a steady 0.55.
                float blink = 0.32f + 0.18f * Mathf.Sin(Time.GetTicksMsec() * 0.018f);
                _laneMat.AlbedoColor = new Color(
                    theme.Primary.R, theme.Primary.G, theme.Primary.B,
                    move == BossAction.Charging ? 0.55f : blink);
                _ringMesh.Visible = false;
                return;
            }

            // Acid moves reuse the ring: fixed green, radius 2.8, centred 3 units ahead of the
            // facing.
            if (move is BossAction.AcidWindup or BossAction.AcidSpit)
            {
                _ringMesh.Visible = true;
                Vector3 fwd = new Vector3(-Mathf.Sin(_record.Yaw), 0, -Mathf.Cos(_record.Yaw));
                _ringMesh.Position = fwd * 3f + new Vector3(0, 0.06f, 0);
                _ringMesh.Scale = new Vector3(2.8f, 1f, 2.8f);
                _ringMat.SetShaderParameter(Interned.Name("ring_color"), new Vector3(0.32f, 1.0f, 0.24f));
                _ringMat.SetShaderParameter(Interned.Name("opacity"), 0.65f);
                _ringMat.SetShaderParameter(Interned.Name("inner_edge"), 0.5f);
                _laneMesh.Visible = false;
                return;
            }

            // Any other move, including none, hides both decals.
            _ringMesh.Visible = false;
            _laneMesh.Visible = false;
        }
    }

    // ---------------------------------------------------------------
    // Self-freeing, visual-only fx nodes
    // ---------------------------------------------------------------

    private sealed partial class ShockwaveRingNode : Node3D
    {
        private readonly float _maxRadius;
        private readonly float _duration;
        private readonly ShaderMaterial _mat;
        private float _age;

        public ShockwaveRingNode(Vector3 at, float maxRadius, Color color, float duration, Shader shader)
        {
            Position = at + new Vector3(0, 0.08f, 0);
            // Radius is floored at 1 and duration at 0.15 s, which keeps the _Process division by
            // duration finite.
            _maxRadius = Math.Max(1f, maxRadius);
            _duration = Math.Max(0.15f, duration);
            _mat = new ShaderMaterial { Shader = shader };
            _mat.SetShaderParameter(Interned.Name("ring_color"), new Vector3(color.R, color.G, color.B));
            _mat.SetShaderParameter(Interned.Name("opacity"), 0.95f);
            _mat.SetShaderParameter(Interned.Name("inner_edge"), 0.72f);

            var mesh = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = Vector2.One * 2f },
                MaterialOverride = _mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(mesh);
            // Starts at 0.6 units so the first frame shows a small ring before growth begins.
            Scale = new Vector3(0.6f, 1f, 0.6f);
        }

        public override void _Process(double delta)
        {
            _age += (float)delta;
            float t = Mathf.Clamp(_age / _duration, 0f, 1f);
            // Quadratic ease-out: fast at first, slowing near the end. At t = 0.5 the eased value
            // is 0.75.
            float eased = 1f - (1f - t) * (1f - t);

            // With maxRadius 9 at t = 0.5 the radius is 0.6 + 8.4 × 0.75 = 6.9. Opacity meanwhile
            // drops linearly from 0.95 to 0.
            float radius = Mathf.Lerp(0.6f, _maxRadius, eased);
            Scale = new Vector3(radius, 1f, radius);
            _mat.SetShaderParameter(Interned.Name("opacity"), (1f - t) * 0.95f);

            // Freed on the frame its age reaches duration, after a last frame drawn at t = 1,
            // which is zero opacity.
            if (_age >= _duration)
                QueueFree();
        }
    }

    private sealed partial class TelegraphRingNode : Node3D
    {
        private readonly float _duration;
        private readonly ShaderMaterial _mat;
        private float _age;

        public TelegraphRingNode(Vector3 at, float radius, Color color, float duration, Shader shader)
        {
            Position = at + new Vector3(0, 0.05f, 0);
            // Duration is floored at 0.15 s. Radius is not floored, so a zero radius gives an
            // invisible ring.
            _duration = Math.Max(0.15f, duration);
            _mat = new ShaderMaterial { Shader = shader };
            _mat.SetShaderParameter(Interned.Name("ring_color"), new Vector3(color.R, color.G, color.B));
            _mat.SetShaderParameter(Interned.Name("opacity"), 0.65f);
            _mat.SetShaderParameter(Interned.Name("inner_edge"), 0.7f);

            var mesh = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = Vector2.One * 2f },
                MaterialOverride = _mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(mesh);
            Scale = new Vector3(radius, 1f, radius);
        }

        public override void _Process(double delta)
        {
            _age += (float)delta;
            float t = Mathf.Clamp(_age / _duration, 0f, 1f);
            // Brightens from 0.35 to 0.85 as the timer runs out, signalling the coming hit. The
            // constructor's 0.65 is replaced on the first frame.
            _mat.SetShaderParameter(Interned.Name("opacity"), Mathf.Lerp(0.35f, 0.85f, t));
            if (_age >= _duration)
                QueueFree();
        }
    }

    /// <summary>Visual-only gravity arc; damage is handled elsewhere.</summary>
    private sealed partial class AcidGlobNode : Node3D
    {
        /// <summary>
        /// Must equal BossVisuals.AcidGravity for the drawn arc to match one computed from that
        /// constant.
        /// </summary>
        public const float Gravity = 15.0f;
        /// <summary>
        /// Longer than the trail particles' 0.34 s lifetime, so drips already emitted in world
        /// space finish falling before the node and its particles are freed.
        /// </summary>
        private const float TrailFinishDelay = 0.38f;

        private static int _nextSeed;

        private Vector3 _velocity;
        private readonly float _flightTime;
        private readonly float _splashRadius;
        private readonly float _seed;

        // Liquid-upon-air tadpole bolus: deformable head + trailing droplet strings + bile light.
        private readonly Node3D _visualRoot;
        private readonly ShaderMaterial _headMat;
        private readonly MeshInstance3D[] _droplets;
        private readonly Vector3[] _dropletBase;
        private readonly CpuParticles3D _trail;
        private readonly OmniLight3D _light;

        private float _age;
        private float _impactAge;
        private bool _impacted;

        public AcidGlobNode(Vector3 origin, Vector3 velocity, float flightTime, float splashRadius, Shader shader)
        {
            Position = origin;
            _velocity = velocity;
            // Floored at 0.12 s so a zero or negative flight time still shows a brief glob.
            _flightTime = Math.Max(0.12f, flightTime);
            _splashRadius = splashRadius;
            // The static counter gives each glob a different shader seed. The first glob gets
            // 13.71 and the eighth gets 109.68 mod 100 = 9.68, so neighbouring globs do not wobble
            // in step.
            _seed = ((++_nextSeed) * 13.71f) % 100f;

            _visualRoot = new Node3D { Name = "Visual" };
            AddChild(_visualRoot);

            // Deformable wet head bulb (sphere stretched by the shader's tail_stretch).
            var headMeshBase = new SphereMesh
            {
                Radius = 0.20f,
                Height = 0.40f,
                RadialSegments = 20,
                Rings = 12,
            };
            _headMat = new ShaderMaterial { Shader = shader };
            _headMat.SetShaderParameter(Interned.Name("seed_offset"), _seed);
            _headMat.SetShaderParameter(Interned.Name("tail_stretch"), 1.0f);

            _visualRoot.AddChild(new MeshInstance3D
            {
                Name = "BolusHead",
                Mesh = headMeshBase,
                MaterialOverride = _headMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });

            // Trailing droplet strings / whip-tail.
            var dropMeshBase = new SphereMesh
            {
                Radius = 0.20f,
                Height = 0.40f,
                RadialSegments = 12,
                Rings = 8,
            };
            // The droplets sit at increasing +Z. Once OrientAlongVelocity points -Z along the
            // motion, they trail behind the head. Their sizes shrink from 0.46 to 0.24.
            _dropletBase = new[]
            {
                new Vector3(0.08f, 0.05f, 0.27f),
                new Vector3(-0.07f, -0.04f, 0.41f),
                new Vector3(0.03f, -0.06f, 0.56f),
            };
            float[] baseScales = { 0.46f, 0.34f, 0.24f };

            _droplets = new MeshInstance3D[_dropletBase.Length];
            for (int i = 0; i < _dropletBase.Length; i++)
            {
                var dropMat = new ShaderMaterial { Shader = shader };
                dropMat.SetShaderParameter(Interned.Name("seed_offset"), _seed + (i + 1) * 7.13f);
                // Each droplet gets its own seed and a fixed tail stretch of 1.25, 1.45 or 1.65.
                // Only the head's stretch follows speed.
                dropMat.SetShaderParameter(Interned.Name("tail_stretch"), 1.25f + i * 0.20f);

                MeshInstance3D droplet = new MeshInstance3D
                {
                    Name = $"Droplet{i}",
                    Mesh = dropMeshBase,
                    MaterialOverride = dropMat,
                    Position = _dropletBase[i],
                    Scale = Vector3.One * baseScales[i],
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                _visualRoot.AddChild(droplet);
                _droplets[i] = droplet;
            }

            // Dripping particle trail.
            var trailMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.28f, 0.90f, 0.14f, 1f),
                EmissionEnabled = true,
                Emission = new Color(0.45f, 1f, 0.2f, 1f),
                EmissionEnergyMultiplier = 2.1f,
                Roughness = 0.14f,
            };
            var trailScale = new Curve();
            trailScale.AddPoint(new Vector2(0f, 1f));
            trailScale.AddPoint(new Vector2(1f, 0f));
            // LocalCoords false leaves emitted drips in world space, so they fall along the glob's
            // path instead of riding with it.
            _trail = new CpuParticles3D
            {
                Name = "AcidDripTrail",
                LocalCoords = false,
                Amount = 16,
                Lifetime = 0.34f,
                Randomness = 0.45f,
                Mesh = new SphereMesh { Radius = 0.042f, Height = 0.084f, RadialSegments = 6, Rings = 4 },
                MaterialOverride = trailMat,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 0.11f,
                Direction = Vector3.Up,
                Spread = 50f,
                InitialVelocityMin = 0.35f,
                InitialVelocityMax = 1.45f,
                Gravity = new Vector3(0f, -11f, 0f),
                ScaleAmountMin = 0.65f,
                ScaleAmountMax = 1.15f,
                ScaleAmountCurve = trailScale,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Emitting = true,
            };
            AddChild(_trail);

            _light = new OmniLight3D
            {
                LightColor = new Color(0.35f, 1f, 0.22f, 1f),
                LightEnergy = 1.4f,
                OmniRange = 5.0f,
                ShadowEnabled = false,
            };
            AddChild(_light);

            // Aims the visuals before the first frame, so a glob spawned mid-frame does not render
            // unrotated.
            OrientAlongVelocity();
        }

        private void OrientAlongVelocity()
        {
            // A near-zero velocity keeps the previous orientation rather than building a basis
            // from an undefined direction.
            if (_velocity.LengthSquared() <= 0.0001f)
                return;

            Vector3 dir = _velocity.Normalized();
            // LookingAt needs an up vector not parallel to the direction. For nearly vertical
            // flight (|y| > 0.96), Right is used instead of Up.
            Vector3 up = Math.Abs(dir.Y) > 0.96f ? Vector3.Right : Vector3.Up;
            _visualRoot.Basis = Basis.LookingAt(dir, up);

            // Cheap tail whip: faster flights read as stretched/tumbling tadpoles.
            float stretch = Mathf.Clamp((float)_velocity.Length() / 11.5f, 0.5f, 1.35f);
            // Stretch is speed / 11.5 clamped to 0.5..1.35. A speed of 11.5 gives 1.0, 5 gives
            // 0.5, and 20 is capped at 1.35.
            _headMat.SetShaderParameter(Interned.Name("tail_stretch"), stretch);
        }

        public override void _Process(double delta)
        {
            float dt = (float)delta;

            // After landing, the node only counts down TrailFinishDelay; it no longer moves or
            // animates.
            if (_impacted)
            {
                _impactAge += dt;
                if (_impactAge >= TrailFinishDelay)
                    QueueFree();
                return;
            }

            _age += dt;
            // Semi-implicit Euler: velocity is updated first, then used to move, matching a
            // constant-gravity arc for small frame times.
            _velocity.Y -= Gravity * dt;
            Position += _velocity * dt;
            OrientAlongVelocity();

            float wobble = _age * 11f + _seed;
            for (int i = 0; i < _droplets.Length; i++)
            {
                Vector3 bp = _dropletBase[i];
                float ph = wobble + i * 2.1f;
                _droplets[i].Position = new Vector3(
                    bp.X + Mathf.Sin(ph) * 0.035f,
                    bp.Y + Mathf.Cos(ph * 1.17f) * 0.035f,
                    bp.Z + Mathf.Sin(ph * 0.85f) * 0.040f);
            }

            // Landing is timed by flightTime alone, with no collision test. The splash happens
            // wherever the glob is when the timer ends.
            if (_age >= _flightTime)
            {
                _impacted = true;
                // Head, droplets and light are hidden and emission is stopped, but the node stays
                // alive so the trail can finish.
                _visualRoot.Visible = false;
                _light.Visible = false;
                _trail.Emitting = false;
                Sfx.Play(SfxCue.AcidSizzle, GlobalPosition, -1f);
                // Splash dust size is splashRadius × 0.45 clamped to 0.6..1.4. A splash radius of
                // 2 gives 0.9.
                ImpactFX.Dust(GlobalPosition + Vector3.Up * 0.15f, Vector3.Up,
                    new Color(0.38f, 0.96f, 0.20f, 1f),
                    Mathf.Clamp(_splashRadius * 0.45f, 0.6f, 1.4f), 10, 0.75f, 3.1f, -0.6f, 0.78f);
            }
        }
    }

    /// <summary>Visual-only acid puddle that grows in, then fades out before its duration ends.</summary>
    public sealed partial class AcidPoolNode : Node3D
    {
        /// <summary>
        /// Once BeginFade is called, the pool fades from its current opacity to zero over this many
        /// seconds and is then freed.
        /// </summary>
        private const float EarlyFadeDuration = 0.45f;

        public int PoolId { get; }

        private readonly ShaderMaterial _mat;
        private readonly float _duration;
        private readonly float _radius;
        private OmniLight3D _light;
        private float _age;
        private float _fadeAge;
        private float _vapourTimer;
        private bool _fading;

        public AcidPoolNode(int id, Vector3 at, float radius, float duration, Shader shader)
        {
            Name = $"AcidPool_{id}";
            PoolId = id;
            // The lift is 0.024 plus 0.0016 per step of |id| mod 19. Id 5 gives 0.032 and the
            // maximum, at a remainder of 18, is 0.0528, so pools with different ids sit at
            // slightly different heights. Id must not be int.MinValue, where Math.Abs throws
            // OverflowException; the same holds for the other Math.Abs(id) uses below.
            Position = at + new Vector3(0, AcidPoolYOffset(id), 0);
            // Each id gets its own fixed yaw, so the lobed shape does not repeat in the same
            // orientation. Id 1 gives 2.4 rad, and id 3 gives 7.2 mod 2π ≈ 0.92 rad.
            Rotation = new Vector3(0, (Math.Abs(id) * 2.39996f) % (MathF.PI * 2f), 0);
            // Radius is floored at 0.75 and duration at 1 s.
            _radius = Math.Max(0.75f, radius);
            _duration = Math.Max(1f, duration);

            _mat = new ShaderMaterial { Shader = shader };
            // The shader seed is |id| × 19.37 mod 100; id 6 gives 16.22. It shifts the lobe
            // pattern and edge warp. Swirl and bubbles are taken from world position instead, so
            // they line up where pools overlap.
            _mat.SetShaderParameter(Interned.Name("seed_offset"), (Math.Abs(id) * 19.37f) % 100f);
            _mat.SetShaderParameter(Interned.Name("opacity"), 1.0f);
            // Starts at 0.2, the same floor growT uses, so the first frame already matches the
            // growth curve.
            _mat.SetShaderParameter(Interned.Name("spread"), 0.2f);
        }

        public override void _Ready()
        {
            if (LaunchOptions.Headless)
                return;

            // Square quad (2.7x radius) pairs with governed disc r<=0.86 inside shader.
            var mesh = new MeshInstance3D
            {
                Name = "PoolMesh",
                Mesh = new PlaneMesh
                {
                    Size = new Vector2(_radius * AcidPoolQuadScale, _radius * AcidPoolQuadScale),
                },
                MaterialOverride = _mat,
                // Tiny deterministic layering so adjacent lobes do not z-fight.
                SortingOffset = (Math.Abs(PoolId) % 31) * 0.01f,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            // The square is radius × 2.7 on each side. For a radius of 2 that is 5.4 units, which
            // leaves room for the shader's puddle, bounded at UV radius 0.86. SortingOffset adds
            // 0.00 to 0.30 by |id| mod 31.
            AddChild(mesh);

            // The light range scales with the pool radius, 2.4 times, and _Process dims its energy
            // together with opacity.
            _light = new OmniLight3D
            {
                LightColor = new Color(0.32f, 1f, 0.22f, 1f),
                LightEnergy = 1.05f,
                OmniRange = _radius * 2.4f,
                Position = new Vector3(0, 0.45f, 0),
                ShadowEnabled = false,
            };
            AddChild(_light);
        }

        /// <summary>Starts a quick fade-out ahead of the normal lifetime.</summary>
        public void BeginFade() => _fading = true;

        public override void _Process(double delta)
        {
            if (LaunchOptions.Headless)
                return;

            float dt = (float)delta;
            _age += dt;
            // Calling BeginFade again does not restart the fade, because _fadeAge keeps counting
            // from the first call.
            if (_fading)
                _fadeAge += dt;

            // The puddle grows from 20% of its edge to full size by about 0.26 s (1 / 3.8),
            // because spread scales the shader's edge.
            float growT = Mathf.Clamp(_age * 3.8f, 0.2f, 1f);
            // Linear fade over the last 1.2 s: duration 5 at age 4.4 gives 0.5. With the minimum
            // duration of 1, the window covers the whole life, so opacity starts at 1/1.2 ≈ 0.83
            // and only falls.
            float lifeFade = _age > _duration - 1.2f
                ? Mathf.Clamp((_duration - _age) / 1.2f, 0f, 1f)
                : 1f;

            // Pools told to fade go out quickly instead of lasting their full lifetime.
            float earlyFade = _fading ? Mathf.Clamp(1f - (_fadeAge / EarlyFadeDuration), 0f, 1f) : 1f;
            // Whichever fade is further along wins, so an early fade never brightens a pool
            // already fading from age.
            float fade = Math.Min(lifeFade, earlyFade);

            _mat.SetShaderParameter(Interned.Name("spread"), growT);
            _mat.SetShaderParameter(Interned.Name("opacity"), fade);
            if (_light != null)
                _light.LightEnergy = 1.05f * fade;

            // Slow rising bile-steam vapour so puddles read alive, not inert decals.
            _vapourTimer -= dt;
            // The timer starts at 0, so the first puff comes on the first processed frame. Puffs
            // stop once the pool is below 35% opacity.
            if (_vapourTimer <= 0f && fade > 0.35f)
            {
                // One puff of vapour every 0.55 s, sized to a third of the pool radius.
                _vapourTimer = 0.55f;
                ImpactFX.Dust(GlobalPosition + new Vector3(0, 0.12f, 0), Vector3.Up,
                    new Color(0.38f, 0.96f, 0.22f, 1f), _radius * 0.35f,
                    2, 0.9f, 0.8f, 0.6f, 0.35f);
            }

            // Freed after an early fade finishes or at full duration, whichever comes first. In
            // headless runs this line is never reached, because _Process returns earlier.
            if ((_fading && _fadeAge >= EarlyFadeDuration) || _age >= _duration)
                QueueFree();
        }
    }
}
