/*
 * Builds the renderer A/B experiment list: each entry pairs a name with an action that switches a
 * feature off or down and an action that puts it back, covering terrain, trees, props, sky,
 * screen-space effects, LOD and water. Most entries either swap in a copy of a shader made by text
 * replacement at exact anchor strings, or save a setting when switched off and restore it
 * afterwards. Many entries are added only when their material, node or anchor text exists. The
 * finished list is queued twice into _phases. PrintMedians later reduces the per-phase GPU savings
 * gathered in _savings to medians, and WrapperCensus tallies the objects from Wrappers by type
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;


namespace Zalteno.Core.Debug;


// Renderer A/B probe: each phase switches one stage off and puts it back,
// and the GPU time it saves is collected per phase.


public sealed partial class PerfProbe : Node
{
	void BuildExperimentPhases(string filter)
	{
		// Each tuple is (name, disable, enable); disable runs when the phase starts and enable
		// undoes it, so every enable must return the exact state that disable changed.
		var list     = new List<(string name, Action disable, Action enable)>();
		var vp       = GetViewport();

		// May be null when there is no celestial controller or environment; the sky, SSR-step and
		// water-free phases below check it before use.
		var env      = CelestialController.Instance?.EnvironmentRef?.Environment;

		var terrain       = TerrainMaterial.Shared;
		// The original shader is kept so every terrain shader swap can be put back onto the shared
		// material.
		var terrainShader = terrain.Shader;
		// IndexOf returns -1 when the anchor is missing, and 0 would leave no preamble, so both
		// cases skip the ceiling phase.
		int fragAt = terrainShader.Code.IndexOf("void fragment() {", StringComparison.Ordinal);
		if (fragAt > 0)
		{
			// Keeps everything before fragment(), such as uniforms and vertex(), and replaces the
			// fragment stage and anything after it with a constant colour, which gives the lowest
			// cost the terrain fragment stage could reach.
			var flat = new Shader { Code = terrainShader.Code[..fragAt]
				+ "void fragment() { ALBEDO = vec3(0.2, 0.3, 0.15); ROUGHNESS = 0.9; }\n" };
			list.Add(("terrain: flat fragment (ceiling)",
				() => terrain.Shader = flat, () => terrain.Shader = terrainShader));
		}
		// Appending one space yields a shader that renders the same but is a separate shader, so
		// this phase's saving shows how much a bare shader swap moves the numbers.
		Swap("terrain: identical copy (control)",
			("METALLIC = 0.0;", "METALLIC = 0.0; "));
		Swap("terrain: no biome jitter", ("vec3 jitter = sample_jitter(v_world.x, v_world.z);",
			"vec3 jitter = vec3(0.0);"));
		Swap("terrain: no cloud/terrain shadow", ("ALBEDO = albedo * cloud_shadow_albedo_facing(v_world, normalize((INV_VIEW_MATRIX * vec4(NORMAL, 0.0)).xyz));",
			"ALBEDO = albedo;"));
		Swap("terrain: no canopy", ("AO = canopy_skylight(canopy_cover(v_world.xz));",
			"AO = 1.0;"));
		Swap("terrain: no normal map",
			("NORMAL_MAP = mix(vec3(0.5, 0.5, 1.0), packed_normal, normal_depth);", ""),
			("NORMAL_MAP_DEPTH = 1.0;", ""));
		Swap("terrain: no macro sample", ("vec3 macro = textureGrad(biome_albedo, vec3(uv * macro_ratio, layer), dx * macro_ratio, dy * macro_ratio).rgb;",
			"vec3 macro = vec3(0.5);"));
		Swap("terrain: no roughness sample", ("roughness = textureGrad(biome_roughness, vec3(uv, layer), dx, dy).r;",
			"roughness = 0.8;"));
		Swap("terrain: trilinear, not anisotropic",
			("filter_linear_mipmap_anisotropic", "filter_linear_mipmap"));
		Shader(
			"terrain: layer cutoff 0.03",
			"layer_cutoff",  0.03f );
		Shader(
			"terrain: no level crossfade",
			"scale_band",    0.05f );
		// Collects the bark and leaf ShaderMaterials for a few sample tree types; a type returning
		// null or a non-shader material adds nothing.
		List<ShaderMaterial> treeMaterials = new();
		foreach (int type in new[] { 0, 5, 10, 20 })
		{
			if (TreeMaterial.BarkMaterial(type) is ShaderMaterial bark)
				treeMaterials.Add(bark);
			if (TreeMaterial.LeafMaterial(type) is ShaderMaterial leaf)
				treeMaterials.Add(leaf);
		}
		if (treeMaterials.Count > 0)
		{
			// CacheMode.Reuse returns the already loaded tree shader, whose source code is the
			// base for every tree patch below.
			var treeShader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/Tree.gdshader",
				cacheMode: ResourceLoader.CacheMode.Reuse);
			if (treeShader != null)
			{
				// Restore goes back to each material's own shader as seen here, which may differ
				// from the loaded file's shader.
				var originals = new Dictionary<ShaderMaterial, Shader>();
				foreach (var m in treeMaterials)
					originals[m] = m.Shader;
				// A tree patch is skipped only when none of its anchors occur; if some match, the
				// others are left as no-op replacements. The applies filter is evaluated on every
				// switch, so it reads the material's current is_leaf parameter.
				void TreeSwap(string name, Func<ShaderMaterial, bool> applies,
					params (string find, string with)[] edits)
				{
					string code          = treeShader.Code;
					bool   anyApply      = false;
					foreach (var (find, _) in edits)
						anyApply |= code.Contains(find);
					if (!anyApply)
					{
						GD.Print("PERF skip " + name + ": anchors not in the tree shader");
						return;
					}
					// The patched shader is built once here, and every matching material shares it
					// during the phase.
					var patched = new Shader();
					foreach (var (find, with) in edits)
						code = code.Replace(find, with);
					patched.Code = code;
					list.Add((
						name,
						() => { foreach (var m in treeMaterials) if (applies(m)) m.Shader = patched; },
						() => { foreach (var m in treeMaterials) if (applies(m)) m.Shader = originals[m]; }));
				}
				TreeSwap("tree: identical copy (control)", All,
					("SPECULAR = 0.08;", "SPECULAR = 0.08; "));
				TreeSwap("tree: unshaded (lighting ceiling)", All,
					("render_mode cull_disabled, depth_prepass_alpha, diffuse_lambert_wrap;",
					"render_mode cull_disabled, depth_prepass_alpha, unshaded;"));
				TreeSwap("tree: no depth_prepass_alpha", All,
					("render_mode cull_disabled, depth_prepass_alpha, diffuse_lambert_wrap;",
					"render_mode cull_disabled, diffuse_lambert_wrap;"));
				// Applies the whitespace-only copy to bark materials alone, with leaves keeping
				// their original shader.
				TreeSwap("tree: bark culls nothing (as it was)", Bark,
					("SPECULAR = 0.08;", "SPECULAR = 0.08; "));
				TreeSwap("tree: leaves fake backlight", Leaf,
					("BACKLIGHT = vec3(0.18, 0.28, 0.06) * v_h * (1.0 - snow_cap);", "EMISSION = ALBEDO * 0.0;"));
				// These anchors include exact tabs and newlines, so a formatting change in the
				// shader file makes them stop matching.
				TreeSwap("tree: bark without discard", Bark,
					("\tif (tex.a < thresh) {\n\t\tdiscard;\n\t}", ""),
					("\tif (v_fade < dither) {\n\t\tdiscard;\n\t}", ""),
					("render_mode cull_disabled, depth_prepass_alpha, diffuse_lambert_wrap;",
					"render_mode cull_back, diffuse_lambert_wrap;"));
				TreeSwap("tree: leaves no backlight", Leaf,
					("BACKLIGHT = vec3(0.18, 0.28, 0.06) * v_h * (1.0 - snow_cap);", ""));
				TreeSwap("tree: leaves receive no shadow", Leaf,
					("render_mode cull_disabled, depth_prepass_alpha, diffuse_lambert_wrap;",
					"render_mode cull_disabled, depth_prepass_alpha, diffuse_lambert_wrap, shadows_disabled;"));
				TreeSwap("tree: no vertex canopy/cloud", All,
					("v_cloud_shade = cloud_shadow_albedo(world);", "v_cloud_shade = 1.0;"),
					("v_canopy = canopy_cover(world.xz);", "v_canopy = 0.0;"));
				TreeOrder(
					"tree: order bark then leaves",
					-2, -1);
				TreeOrder(
					"tree: order leaves then bark",
					-1, -2);
				TreeOrder(
					"tree: order leaves, others, bark",
					5, -5);
				TreeOrder(
					"tree: order bark, others, leaves",
					-5, 5);
				Node("tree: drawn before everything", -30);
				Node(
					"tree: drawn after grass and props",
					10 );
			}
		}

		var treeField = WorldRuntime.Current.Trees;
		if (treeField != null)
		{
			Field(
				"tree: leaves hidden",
				m => m == treeField.Leaves,
				m => m.Visible = false, m => m.Visible = true);
			Field(
				"tree: bark hidden",
				m => m == treeField.Bark,
				m => m.Visible = false, m => m.Visible = true);
			// Filtering on CastShadow not being Off means a mesh that already casts no shadow is
			// left alone, so nothing changes when it is switched off and on again.
			Field(
				"tree: leaves cast no shadow",
				m => m == treeField.Leaves && m.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off,
				m => m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				m => m.CastShadow = GeometryInstance3D.ShadowCastingSetting.On);
			Field(
				"tree: bark casts no shadow",
				m => m == treeField.Bark && m.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off,
				m => m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				m => m.CastShadow = GeometryInstance3D.ShadowCastingSetting.On);
			// Each iteration gets its own was variable, so the 150 m, 125 m and 100 m phases each
			// restore the fade end that was current when that phase began.
			var treeRanges = new[] { 150f, 125f, 100f };
			foreach (float range in treeRanges)
			{
				float was = 0f;
				list.Add(($"tree: range {range:0} m",
					() =>
					{
						was = TreeMaterial.BaseFadeEnd;
						TreeMaterial.SetRange(range);
					},
					() => TreeMaterial.SetRange(was)));
			}

			// The always-true filter applies the LOD bias to every mesh the field exposes, and
			// restore sets it back to 1.
			Field("tree: mesh LOD bias 0.5", _ => true,
				m => m.LodBias = 0.5f, m => m.LodBias = 1f);
			Field("tree: mesh LOD bias 0.25", _ => true,
				m => m.LodBias = 0.25f, m => m.LodBias = 1f);
		}

		var grass = GrassMaterial.Blade;
		Order(
			"order: terrain last",
			20, 0 );
		Order(
			"order: terrain first",
			-20, 0 );
		Order(
			"order: terrain last, grass first",
			20, -20);
		Order(
			"order: terrain last, grass just before",
			20, 10);
		// Restore sets a fixed 1 px here, whereas the 3 px phase further down saves and restores
		// the viewport's previous threshold.
		list.Add(("mesh LOD threshold 2 px",
			() => vp.MeshLodThreshold = 2f,
			() => vp.MeshLodThreshold = 1f));

		var props = WorldRuntime.Current.GetNodeOrNull("Props");
		if (props != null)
		{
			var flowers   = new List<GeometryInstance3D>();
			list.Add((
				"shadows: flowers cast none",
				() =>
				{
					// Clearing first means restore touches only the flower meshes switched off in
					// this run.
					flowers.Clear();
					// Searches recursively through all descendants of Props, including nodes not
					// owned by it, and picks flower multimeshes that currently cast shadows.
					foreach (Node node in props.FindChildren("*", "MultiMeshInstance3D", true, false))
						if (node is MultiMeshInstance3D mm && mm.MaterialOverride == PropMaterial.FlowerMaterial
							&& mm.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off)
							flowers.Add(mm);
					foreach (var f in flowers) f.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
				},
				// Meshes freed since the phase began are skipped.
				() => { foreach (var f in flowers) if (GodotObject.IsInstanceValid(f)) f.CastShadow = GeometryInstance3D.ShadowCastingSetting.On; }));
		}

		var skyRes = env?.Sky;
		if (skyRes != null)
		{
			// The initial value is only a placeholder; disable overwrites it with the sky's actual
			// process mode before changing it.
			var mode = Godot.Sky.ProcessModeEnum.Automatic;
			list.Add((
				"sky: radiance incremental",
				() =>
				{
					mode = skyRes.ProcessMode;
					skyRes.ProcessMode = Godot.Sky.ProcessModeEnum.Incremental;
				},
				() => skyRes.ProcessMode = mode));
		}

		// This phase and the next one target the same sky material. Each reads cloud_steps and
		// cloud_light_steps when it starts, so each restores whatever was set before it ran.
		if (env?.Sky?.SkyMaterial is ShaderMaterial sky24)
		{
			Variant steps = default, light = default;
			list.Add(("sky: cloud steps 24/4",
				() =>
				{
					steps = sky24.GetShaderParameter("cloud_steps");
					light = sky24.GetShaderParameter("cloud_light_steps");
					sky24.SetShaderParameter("cloud_steps", 24);
					sky24.SetShaderParameter("cloud_light_steps", 4);
				},
				() =>
				{
					sky24.SetShaderParameter("cloud_steps", steps);
					sky24.SetShaderParameter("cloud_light_steps", light);
				}));
		}

		if (env?.Sky?.SkyMaterial is ShaderMaterial sky)
		{
			Variant steps = default, light = default;
			list.Add(("sky: cloud steps 16/3",
				() =>
				{
					steps = sky.GetShaderParameter("cloud_steps");
					light = sky.GetShaderParameter("cloud_light_steps");
					sky.SetShaderParameter("cloud_steps", 16);
					sky.SetShaderParameter("cloud_light_steps", 3);
				},
				() =>
				{
					sky.SetShaderParameter("cloud_steps", steps);
					sky.SetShaderParameter("cloud_light_steps", light);
				}));
		}

		// These global RenderingServer toggles restore fixed values (half-resolution GI off, SSR
		// half size on) rather than reading the prior state.
		list.Add(("GI half resolution",
			() => RenderingServer.GISetUseHalfResolution(true),
			() => RenderingServer.GISetUseHalfResolution(false)));

		list.Add(("SSR full size (is half now?)",
			() => RenderingServer.EnvironmentSetSsrHalfSize(false),
			() => RenderingServer.EnvironmentSetSsrHalfSize(true)));

		if (env != null)
		{
			// Holds the environment's SSR step count from the moment the phase starts, so restore
			// puts back the configured value.
			int ssrSteps = 0;
			list.Add(("SSR 32 steps",
				() =>
				{
					ssrSteps = env.SsrMaxSteps;
					env.SsrMaxSteps = 32;
				},
				() => env.SsrMaxSteps = ssrSteps));
		}

		// Saved when the phase starts, so the renderer's configured screen-space AA mode comes
		// back afterwards.
		var aa = Viewport.ScreenSpaceAAEnum.Disabled;
		list.Add((
			"SMAA off",
			() =>
			{
				aa = vp.ScreenSpaceAA;
				vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled;
			},
			() => vp.ScreenSpaceAA = aa));
		// Restore sets SMAA directly, regardless of which mode was active before.
		list.Add(("SMAA -> FXAA",
			() => vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Fxaa,
			() => vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Smaa));
		float lod = 1f;
		list.Add(("mesh LOD threshold 3 px",
			() =>
			{
				lod = vp.MeshLodThreshold;
				vp.MeshLodThreshold = 3f;
			},
			() => vp.MeshLodThreshold = lod));
		list.Add(("glow: bilinear upscale",
			() => RenderingServer.EnvironmentGlowSetUseBicubicUpscale(false),
			() => RenderingServer.EnvironmentGlowSetUseBicubicUpscale(true)));

		// Tree filters used by TreeSwap; Leaf and Bark read the material's is_leaf shader
		// parameter and cast it to bool.
		static bool All(ShaderMaterial m) => true;
		static bool Leaf(ShaderMaterial m) => (bool)m.GetShaderParameter("is_leaf");
		static bool Bark(ShaderMaterial m) => !(bool)m.GetShaderParameter("is_leaf");

		var ocean = Zalteno.Core.World.Water.WaterSystem.Instance;
		if (ocean != null)
		{
			var water       = ocean.Material;
			var waterShader = water.Shader;

			// Zeroing interact_ready switches off the interaction reads in the current water
			// shader without replacing it.
			list.Add(("water: interaction reads off",
				() => water.SetShaderParameter("interact_ready", 0.0f),
				() => water.SetShaderParameter("interact_ready", 1.0f)));
			list.Add(("water: interaction step off",
				() => ocean.InteractionEnabled = false,
				() => ocean.InteractionEnabled = true));

			// Captured once at build time; both water shader variants below are derived from this
			// text.
			string water0 = waterShader.Code;
			// All three anchors or none: no half-patched shader.
			if (water0.Contains("uniform float interact_ready = 0.0;\n")
				&& water0.Contains("\tdg += (fine.yz + coarse.yz * 1.6) * ripple_att;\n")
				&& water0.Contains("float wake_foam = foam_lace(v_world_xz_base, interact_foam * ripple_att);"))
			{
				// The uniform anchor is both searched for and kept in the output, so the injected
				// ripple and wake declarations land directly after it. Example for ripple_height:
				// 1 s after spawn the front is 1 × 4 = 4 m out; at 4 m the band is 1, the fade is
				// (1 − 1/3)² ≈ 0.444 and the falloff is 1/(1 + 1.4) ≈ 0.417, so amp ≈ 0.15 × 0.444
				// × 0.417 ≈ 0.028 times strength r.w.
				const string uniformAnchor =
					"uniform float interact_ready = 0.0;\n";
				// r.xy world xz, r.z spawn time [s], r.w strength, up to 8 live rings.
				string patched = water0.Replace(uniformAnchor, uniformAnchor
						+ "\n"
						+ "uniform vec4 ripple_0 = vec4(0.0);\n"
						+ "uniform vec4 ripple_1 = vec4(0.0);\n"
						+ "uniform vec4 ripple_2 = vec4(0.0);\n"
						+ "uniform vec4 ripple_3 = vec4(0.0);\n"
						+ "uniform vec4 ripple_4 = vec4(0.0);\n"
						+ "uniform vec4 ripple_5 = vec4(0.0);\n"
						+ "uniform vec4 ripple_6 = vec4(0.0);\n"
						+ "uniform vec4 ripple_7 = vec4(0.0);\n"
						+ "uniform float ripple_speed = 4.0;\n"
						+ "uniform float ripple_wavelength = 1.2;\n"
						+ "uniform float ripple_life = 3.0;\n"
						+ "uniform float ripple_amplitude = 0.15;\n"
						+ "const int WAKE_MAX = 16;\n"
						+ "uniform int   wake_count = 16;\n"
						+ "uniform vec4  wake_points[WAKE_MAX];\n"
						+ "uniform vec4  wake_dirs[WAKE_MAX];\n"
						+ "uniform float wake_lifetime = 6.0;\n"
						+ "\n"
						+ "float ripple_height(vec4 r, vec2 world_xz, inout vec2 grad, inout float foam_accum) {\n"
						+ "\tif (r.w <= 0.0) {\n"
						+ "\t\treturn 0.0;\n"
						+ "\t}\n"
						+ "\tfloat age = mod(time - r.z, ripple_life);\n"
						+ "\tvec2  offset = world_xz - r.xy;\n"
						+ "\tfloat dist   = length(offset);\n"
						+ "\tif (dist < 0.0001) {\n"
						+ "\t\treturn 0.0;\n"
						+ "\t}\n"
						+ "\tfloat front   = age * ripple_speed;\n"
						+ "\tfloat band    = exp(-pow((dist - front) * 0.6, 2.0));\n"
						+ "\tfloat fade    = 1.0 - age / ripple_life;\n"
						+ "\tfloat falloff = 1.0 / (1.0 + dist * 0.35);\n"
						+ "\tfloat amp     = ripple_amplitude * r.w * band * fade * fade * falloff;\n"
						+ "\tfloat k     = TAU / ripple_wavelength;\n"
						+ "\tfloat phase = k * (dist - front);\n"
						+ "\tfloat sp    = sin(phase);\n"
						+ "\tgrad += (amp * k * cos(phase)) * (offset / dist);\n"
						+ "\tfoam_accum += amp * max(0.0, sp) * band * 2.0;\n"
						+ "\treturn amp * sp;\n"
						+ "}\n")
					.Replace("\tdg += (fine.yz + coarse.yz * 1.6) * ripple_att;\n",
						  "\tdg += (fine.yz + coarse.yz * 1.6) * ripple_att;\n"
						+ "\n"
						+ "\tfloat rh_foam = 0.0;\n"
						+ "\tvec2 ripple_grad = vec2(0.0);\n"
						+ "\tripple_height(ripple_0, v_world_xz_base, ripple_grad, rh_foam);\n"
						+ "\tripple_height(ripple_1, v_world_xz_base, ripple_grad, rh_foam);\n"
						+ "\tripple_height(ripple_2, v_world_xz_base, ripple_grad, rh_foam);\n"
						+ "\tripple_height(ripple_3, v_world_xz_base, ripple_grad, rh_foam);\n"
						+ "\tripple_height(ripple_4, v_world_xz_base, ripple_grad, rh_foam);\n"
						+ "\tripple_height(ripple_5, v_world_xz_base, ripple_grad, rh_foam);\n"
						+ "\tripple_height(ripple_6, v_world_xz_base, ripple_grad, rh_foam);\n"
						+ "\tripple_height(ripple_7, v_world_xz_base, ripple_grad, rh_foam);\n"
						+ "\tdg += ripple_grad * ripple_att;\n"
						+ "\tfloat wake_foam_accum = 0.0;\n"
						+ "\tvec2  wake_grad = vec2(0.0);\n"
						+ "\tfor (int w = 0; w < wake_count && w < WAKE_MAX; w++) {\n"
						+ "\t\tvec4 wp = wake_points[w];\n"
						+ "\t\tif (wp.z <= 0.001) continue;\n"
						+ "\t\tfloat age = mod(time - wp.z, wake_lifetime);\n"
						+ "\t\tvec4 wd = wake_dirs[w];\n"
						+ "\t\tif (wd.w <= 0.01) continue;\n"
						+ "\t\tvec2 wake_pos = wp.xy;\n"
						+ "\t\tfloat base_width = max(wp.w, 0.4);\n"
						+ "\t\tfloat speed = wd.z;\n"
						+ "\t\tfloat intensity = wd.w;\n"
						+ "\t\tvec2 dir = wd.xy;\n"
						+ "\t\tvec2 to_pix = v_world_xz_base - wake_pos;\n"
						+ "\t\tfloat wake_stamp_radius = base_width + age * (1.6 + speed * 0.25);\n"
						+ "\t\tfloat dist_sq = dot(to_pix, to_pix);\n"
						+ "\t\tif (dist_sq > wake_stamp_radius * wake_stamp_radius) continue;\n"
						+ "\t\tfloat along = dot(to_pix, dir);\n"
						+ "\t\tif (along > 1.2 || along < -wake_stamp_radius) continue;\n"
						+ "\t\tvec2 perp = vec2(-dir.y, dir.x);\n"
						+ "\t\tfloat lateral = abs(dot(to_pix, perp));\n"
						+ "\t\tfloat width_at_along = base_width + max(0.0, -along) * 0.42;\n"
						+ "\t\tif (lateral > width_at_along) continue;\n"
						+ "\t\tfloat lat_norm = lateral / max(width_at_along, 0.001);\n"
						+ "\t\tfloat in_wake = 1.0 - smoothstep(0.35, 1.0, lat_norm);\n"
						+ "\t\tfloat rear_fade = 1.0 - (-along / max(wake_stamp_radius, 0.001));\n"
						+ "\t\tfloat life_fade = 1.0 - (age / wake_lifetime);\n"
						+ "\t\tfloat strength = intensity * life_fade * clamp(rear_fade, 0.0, 1.0);\n"
						+ "\t\tfloat w_noise_c = noise(v_world_xz_base * 4.0 - dir * time * 0.4);\n"
						+ "\t\tfloat w_noise_f = noise(v_world_xz_base * 12.0 + time * 0.6);\n"
						+ "\t\tfloat w_bubble = w_noise_c * 0.65 + w_noise_f * 0.35;\n"
						+ "\t\tfloat dissolve_thresh = 0.20 + (age / wake_lifetime) * 0.45;\n"
						+ "\t\tfloat bubble_lace = smoothstep(dissolve_thresh, dissolve_thresh + 0.35, w_bubble);\n"
						+ "\t\tfloat froth = in_wake * bubble_lace * (0.5 + 0.5 * w_noise_f);\n"
						+ "\t\tfloat center_churn = exp(-pow(lat_norm * 2.8, 2.0)) * 0.35 * bubble_lace;\n"
						+ "\t\tfloat edge_dist = abs(lateral - width_at_along * 0.82);\n"
						+ "\t\tfloat rip = sin(edge_dist * 3.5 - age * 4.0) * exp(-edge_dist * 1.0);\n"
						+ "\t\twake_grad += perp * (rip * 0.12 * strength * sign(dot(to_pix, perp)));\n"
						+ "\t\twake_foam_accum += (froth + center_churn) * strength * 1.1;\n"
						+ "\t}\n"
						+ "\tdg += wake_grad * ripple_att;\n")
					.Replace("float wake_foam = foam_lace(v_world_xz_base, interact_foam * ripple_att);",
						  "float wake_foam = foam_lace(v_world_xz_base, interact_foam * ripple_att); "
						+ "wake_foam = max(wake_foam, clamp((wake_foam_accum + rh_foam) * ripple_att, 0.0, 1.0));");

				// In the injected wake loop, a stamp with width 0.4, age 2 s and speed 4 covers a
				// radius of 0.4 + 2 × (1.6 + 4 × 0.25) = 5.6 m, and at 3 m behind the stamp its
				// width is 0.4 + 3 × 0.42 = 1.66 m. Accumulated wake and ripple foam can only
				// raise wake_foam, clamped to at most 1.
				var oldLoop = new Shader { Code = patched };
				// Adding just one newline after the anchor gives a same-behaviour copy, which is
				// the baseline for judging the old-loop phase.
				var control = new Shader { Code = water0.Replace(uniformAnchor, uniformAnchor + "\n") };
				list.Add(("water: identical copy (control)",
					() => water.Shader = control, () => water.Shader = waterShader));
				list.Add(("water: old 16-stamp wake loop + 8 ripples",
					() => water.Shader = oldLoop, () => water.Shader = waterShader));
			}
			else
			{
				GD.Print("PERF skip water: old wake loop: anchors not in the water shader");
			}
		}

		// Drops any queued phase whose name starts with "foliage: " or "props: " before the list
		// is queued.
		list.RemoveAll(p => p.name.StartsWith("foliage: ") || p.name.StartsWith("props: "));
		// Running the whole list twice gives every phase at least two samples, the minimum
		// PrintMedians needs to report it.
		for (int pass = 0; pass < 2; pass++)
			_phases.AddRange(list);
		_warm   = 2.5;
	}

	void PrintMedians()
	{
		// Each phase name maps to the GPU savings recorded over its runs.
		foreach (var (name, list) in _savings)
		{
			if (list.Count < 2) continue;
			// Sorts the stored list in place. Index Count/2 picks the upper middle on even counts:
			// savings 1.2 and 1.5 report 1.5.
			list.Sort();
			double med = list[list.Count / 2];
			// Names are left-aligned in 44 columns so the medians line up in the log, followed by
			// every sorted sample.
			GD.Print("PERF median " + $"{name,-44} gpu {med,6:F2} ms over {list.Count} runs " +
				$"[{string.Join(", ", list.Select(v => v.ToString("F2")))}]");
		}
	}

	static Dictionary<string, int> WrapperCensus()
	{
		var census = new Dictionary<string, int>();
		foreach (object wrapper in Wrappers())
		{
			// Counts by short type name, so types with the same name from different namespaces
			// share one tally.
			string type = wrapper.GetType().Name;
			// GetValueOrDefault yields 0 on a type's first appearance, so that type starts at a
			// count of 1.
			census[type] = census.GetValueOrDefault(type) + 1;
		}
		return census;
	}
}
