using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Owns the grass MATERIAL, the ONE shader every grass layer shares. It loads
/// the blade shader once and pushes its fixed uniforms: blade height, sea
/// level, the fade and far-shade bands, the top shade, the straw texture,
/// blades per tuft near/mid/far, the mid/far thinning bands and one float
/// array per shape field, indexed by grass kind. The live values (reach,
/// player position and radius, night flattening) are pushed from here too.
/// </summary>
public static class GrassMaterial
{
    private const string BladeShaderPath = "res://Assets/Shaders/Foliage/Grass.gdshader";

	// Default fade-out band of the grass; SetReach moves it with the live reach.
	public const float FadeStart = 42f;
	/// <summary>
	/// SetReach also uses FadeEnd as the reference reach for the far-shade ramp, so changing it
	/// rescales that band.
	/// </summary>
	public const float FadeEnd = 58f;

	// The far-shade band at the default reach. SetReach scales both edges
	// by the live reach over FadeEnd.
	public const float FarShadeStart = 12f;
	public const float FarShadeEnd = 34f;

	// How much a clump's top is shaded by its own bulk.
	public const float TopShade = 0.64f;

	// The distance bands over which mid and far tufts thin.
	public const float ThinMidStart = 7f;
	public const float ThinMidEnd = 15f;
	public const float ThinFarStart = 22f;
	public const float ThinFarEnd = 32f;

	/// <summary>
	/// Built on first access. SetReach and SetPlayer go through this property and so build the
	/// material; SetNight does not.
	/// </summary>
	public static ShaderMaterial Blade => _blade ?? (_blade = BuildBlade());
	private static Godot.ShaderMaterial _blade;

	private static readonly StringName ParamBladeHeight = "blade_height";
	private static readonly StringName ParamFadeInEnd = "fade_in_end";
	private static readonly StringName ParamFadeInStart = "fade_in_start";
	private static readonly StringName ParamFadeOutEnd = "fade_out_end";
	private static readonly StringName ParamFadeOutStart = "fade_out_start";
	private static readonly StringName ParamFarBlades = "far_blades";
	private static readonly StringName ParamStrawTex = "straw_tex";
	private static readonly StringName ParamFarShade = "far_shade";
	private static readonly StringName ParamGrassTopShade = "grass_top_shade";
	private static readonly StringName ParamMidBlades = "mid_blades";
	private static readonly StringName ParamNightFlatten = "night_flatten";
	private static readonly StringName ParamPlayerPos = "player_pos";
	private static readonly StringName ParamPlayerRadius = "player_radius";
	private static readonly StringName ParamSeaLevel = "sea_level";
	private static readonly StringName ParamThinFar = "thin_far";
	private static readonly StringName ParamThinMid = "thin_mid";
	private static readonly StringName ParamTuftBlades = "tuft_blades";

	public static void SetNight(float nightFlatten)
	{
		// Only a material that has already been built takes the value.
		if (_blade is not null)
			_blade.SetShaderParameter(ParamNightFlatten,
				Mathf.Clamp(nightFlatten, 0f, 1f));
	}

	/// <summary>Drops the built material and reloads the blade meshes and the
	/// straw texture; the material is rebuilt on its next use.</summary>
	public static void Reload()
	{
		// The rebuilt material starts from the built defaults, so reach, player and night values
		// must be pushed again after a reload.
		_blade = null;
		GrassBlade.Reload();
		GrassStrawTexture.Reload();
	}

	private static ShaderMaterial BuildBlade()
	{
		var shader = ResourceLoader.Load<Shader>(BladeShaderPath);
		var material = new ShaderMaterial { Shader = shader };
		if (shader is null)
		{
			GD.PrintErr($"GrassMaterial: {BladeShaderPath} could not be loaded.");
			// The shaderless material is cached like a built one, so loading is retried only after
			// Reload.
			return material;
		}
		material.SetShaderParameter(ParamBladeHeight, 0.34f);
		material.SetShaderParameter(ParamSeaLevel, 0f);
		// No player yet: a zero radius leaves the grass unpushed until
		// SetPlayer sends a position.
		material.SetShaderParameter(ParamPlayerPos, Vector3.Zero);
		material.SetShaderParameter(ParamPlayerRadius, 0f);
		material.SetShaderParameter(ParamFadeInStart, 0f);
		material.SetShaderParameter(ParamFadeInEnd, 0f);
		material.SetShaderParameter(ParamFadeOutStart, FadeStart);
		material.SetShaderParameter(ParamFadeOutEnd, FadeEnd);	// default reach; SetReach moves it
		material.SetShaderParameter(ParamFarShade, new Vector2(FarShadeStart, FarShadeEnd));
		material.SetShaderParameter(ParamGrassTopShade, TopShade);
		// The straw texture is read once, at build time; a reloaded texture reaches the shader
		// only through a rebuild.
		material.SetShaderParameter(ParamStrawTex, GrassStrawTexture.Texture);
		// Blades per tuft near, mid and far.
		material.SetShaderParameter(ParamTuftBlades, 5f);
		material.SetShaderParameter(ParamMidBlades, 3f);
		material.SetShaderParameter(ParamFarBlades, 2f);
		// Mid and far thinning bands (start, end).
		material.SetShaderParameter(ParamThinMid, new Vector2(ThinMidStart, ThinMidEnd));
		material.SetShaderParameter(ParamThinFar, new Vector2(ThinFarStart, ThinFarEnd));
		PushKinds(material);
		return material;
	}

	/// <summary>One float array per shape field, indexed by the kind a blade
	/// rolled: the shape is a per-blade DATA LOOKUP, not code branched on
	/// the kind.</summary>
	private static void PushKinds(ShaderMaterial material)
	{
		// Only kinds 0 to 4 are pushed; the cast assumes GrassKind uses those values, and each
		// array slot is read by that index.
		var count = 5;
		var width = new float[count];
		var bulge = new float[count];
		var tipDry = new float[count];
		var whip = new float[count];
		var flap = new float[count];
		var lag = new float[count];
		for (var k = 0; k < count; k++)
		{
			var s = GrassProfiles.Shape((GrassKind)k);
			width[k] = s.BladeWidth;
			bulge[k] = s.Bulge;
			tipDry[k] = s.TipDry;
			whip[k] = s.Whip;
			flap[k] = s.Flap;
			lag[k] = s.Lag;
		}
		material.SetShaderParameter("kind_blade_width", width);
		material.SetShaderParameter("kind_bulge", bulge);
		material.SetShaderParameter("kind_tip_dry", tipDry);
		material.SetShaderParameter("kind_whip", whip);
		material.SetShaderParameter("kind_flap", flap);
		material.SetShaderParameter("kind_lag", lag);
		// The ONE straw colour, pushed from GrassProfiles.Straw.
		var (sr, sg, sb) = GrassProfiles.Straw;
		// The tuple is sent as a Vector3 in R, G, B order.
		material.SetShaderParameter("tip_straw", new Vector3(sr, sg, sb));
	}

	/// <summary>Pushes the live grass reach to the shared material, so the
	/// shader fade follows the reach rather than the default it was built
	/// with.</summary>
	public static void SetReach(float reach)
	{
		Blade.SetShaderParameter(ParamFadeOutEnd, reach);
		// The fade-out starts 16 m before the reach, never below zero. A reach of 58 gives 42 to
		// 58, the built default; a reach of 10 gives 0 to 10.
		Blade.SetShaderParameter(ParamFadeOutStart, Mathf.Max(reach - 16f, 0f));
		// The far-shade band keeps its FarShadeStart→FarShadeEnd ratio at
		// every reach, scaled by reach over FadeEnd and CLAMPED to a quarter
		// of it so a small reach keeps its own ramp.
		var ramp = Mathf.Clamp(reach / FadeEnd,
			0.25f, 1f);
		Blade.SetShaderParameter(ParamFarShade, new Vector2(
			FarShadeStart * ramp, FarShadeEnd * ramp));
		// The terrain's grass band ends where the grass does.
		TerrainMaterial.SetGrassReach(reach);
	}

	public static void SetPlayer(Vector3 position, float radius)
	{
		Blade.SetShaderParameter(ParamPlayerPos, position);
		Blade.SetShaderParameter(ParamPlayerRadius, radius);
	}
}
